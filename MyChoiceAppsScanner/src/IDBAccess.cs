using System;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MyChoiceAppsScanner
{
    /// <summary>
    /// The methods carry PreserveSig, so each returns its error code as an int instead of throwing
    /// on failure.
    /// </summary>
    [ComImport, Guid("582772D7-CE63-42bf-B36A-314130EF137F"), CoClass(typeof(DBAccessComObj))]
    interface IDBAccess
    {
        /// <summary>
        /// DBよりアプリUIDの取得
        /// </summary>
        /// <param name="id">アプリID</param>
        /// <param name="path">アプリパス(OUT)</param>
        /// <returns>エラーコード</returns>
        [PreserveSig]
        int GetPathByID_LEDWrapper(int id, [MarshalAs(UnmanagedType.LPWStr), Out()] StringBuilder path);

        /// <summary>
        /// ｱﾌﾟﾘ実行用のパスにて、DBに処理しているものがあるかを確認する
        /// </summary>
        /// <param name="id">アプリID</param>
        /// <param name="path">実行パス(OUT)</param>
        /// <returns>エラーコード</returns>
        [PreserveSig]
        int IsEquippedWithWrapper(int id, [MarshalAs(UnmanagedType.LPWStr), Out()] StringBuilder path);
        
        /// <summary>
        /// 指定アプリID有効／無効取得
        /// </summary>
        /// <param name="appID">アプリケーションID</param>
        /// <param name="status">アプリケーションパス有効／無効（OUT）</param>
        /// <returns>エラーコード</returns>
        [PreserveSig]
        int GetExecpathStatusWrapper(int appID, ref int status);

        /// <summary>
        /// ウィンドウズストアアプリケーションIDよりパッケージ名を取得
        /// </summary>
        /// <param name="id">ウィンドウズストアアプリケーションID</param>
        /// <param name="packageName">パッケージ名（OUT)</param>
        /// <returns>エラーコード</returns>
        [PreserveSig]
        int GetPackageNameIDWrapper(int id, [MarshalAs(UnmanagedType.LPWStr), Out()] StringBuilder packageName);
    }
}
