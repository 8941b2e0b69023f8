/*
 * Reads the fixed-app entries of Predefinition.xml and keeps a copy of that file in the user
 * settings folder. UpdateFile overwrites the user copy when it is missing or older than the
 * installed file. Reload parses the installed file, not the user copy, and appends one
 * MyChoiceAppItem per usable FixedApp element to the caller's list. FixedApps wraps Reload and
 * hands back a fresh list on each access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PackagesManagerApp;

namespace MyChoiceAppsScanner
{
    /// <summary>
    /// アプリスキャンの定義ファイルpredefinition.xmlを処理します
    /// </summary>
    class PredefinitionXML
    {
        public static String PredefinitionXMLPath
        {
            // Reload reads from this install-location path, not from the user copy that UpdateFile
            // writes.
            get { return EnvironmentPath.DllPath + @"\Predefinition.xml"; }
        }

        /// <summary>
        /// MyChoice.exeインストール先にあるファイルpredefinition.xmlの更新日時を取得し
        /// ユーザー設定フォルダにある同名定義ファイルの更新日時を取得する処理を行います
        /// MyChoice.exeインストール先のpredefinition.xmlのほうが新しい場合は
        /// これらをファイルを上書きコピーする
        /// </summary>
        public static bool UpdateFile()
        {
            Logger.Log(Logger.LogSeverity.Information, "PredefinitionXML.UpdateFile() begin");

            String instFilePath = PredefinitionXMLPath;
            String userFilePath = EnvironmentPath.NECPCSettingsOneTouchDir + @"\Predefinition.xml";
            try
            {
                FileInfo inst = new FileInfo(instFilePath);
                FileInfo user = new FileInfo(userFilePath);

                // Equal timestamps leave the user copy untouched. Any I/O exception, such as a
                // missing installed file, goes to the catch and makes the method return false.
                if (!user.Exists || inst.LastWriteTime > user.LastWriteTime)
                {
                    File.Copy(instFilePath, userFilePath, true);
                }
            }
            catch (Exception e)
            {
                Logger.Log(
                    Logger.LogSeverity.Information,
                    "predefinition.xml updates failed , error<{0}>", e.Message);

                return false;
            }

            Logger.Log(Logger.LogSeverity.Information, "PredefinitionXML.UpdateFile() end");
            return true;
        }

        /// <summary>
        /// 定義ファイルドを読み込みポインタから値を取得し目的のデータ構造へ読み込む
        /// </summary>
        public static List<MyChoiceAppItem> FixedApps
        {
            get
            {
                // Each get reparses the file. Reload's result is ignored, so a failed load returns
                // the items added before the error, possibly none.
                var setting = new List<MyChoiceAppItem>();
                Reload(setting);
                return setting;
            }
        }

        public static bool Reload(List<MyChoiceAppItem> fixedApps)
        {
            Logger.Log(Logger.LogSeverity.Information, "PredefinitionXML.Reload() begin");

            bool result = false;

            // A null list returns false without reading the file.
            if (fixedApps != null)
            {
                try
                {
                    var predef = XElement.Load(PredefinitionXMLPath);
                    var apps = predef.Element("MyChoiceApList");
                    var fixedApp = apps.Element("FixedApps");

                    // Descendants also matches FixedApp elements nested deeper under FixedApps. A
                    // missing MyChoiceApList or FixedApps element throws NullReferenceException,
                    // which the catch below handles.
                    foreach (var elem in fixedApp.Descendants("FixedApp"))
                    {
                        // A missing attribute throws and stops the whole load. An empty or
                        // non-integer AppId skips only that element.
                        var idValue = elem.Attribute("AppId").Value;
                        if (!String.IsNullOrEmpty(idValue))
                        {
                            MyChoiceAppItem item = new MyChoiceAppItem();

                            int id = 0;

                            if (int.TryParse(idValue, out id))
                            {
                                item.ID = id;
                               
                                item.Path = elem.Attribute("AppPath").Value;

                                // The comparison trims and ignores case, so " TRUE " gives true
                                // and any other value gives false.
                                item.IsValid =
                                    (String.Compare(elem.Attribute("AppValid").Value.Trim(), "true", true) == 0);

                                item.IsStored =
                                    (String.Compare(elem.Attribute("AppStored").Value.Trim(), "true", true) == 0);

                                item.IsWinStoreApp =
                                    (String.Compare(elem.Attribute("WinStoreAp").Value.Trim(), "true", true) == 0);

                                fixedApps.Add(item);
                            }
                        }
                    }
                    // Reached only when the whole file was walked; skipped elements do not affect
                    // the result.
                    result = true;
                }
                catch (Exception e)
                {
                    Logger.Log(
                        Logger.LogSeverity.Information,
                       "An error occurs when reloading predefinition.xml, error<{0}>", e.Message);
                }
            }

            Logger.Log(Logger.LogSeverity.Information, "PredefinitionXML.Reload() end");

            return result;
        }
    }
}
