// Stand-in for the COM class DBAccessComObj that IDBAccess (MyChoiceAppsScanner) names as its
// CoClass. Nothing creates it and there is no COM here, so it is empty.
namespace MyChoiceAppsScanner
{
    public class DBAccessComObj
    {
    }
}
