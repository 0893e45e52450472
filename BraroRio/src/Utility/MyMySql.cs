/*
 * Declares a static Insert001 taking an application name, action and text.
 */
namespace BraroRio.Utility
{
    public class MyMySql
    {
        public static void Insert001(string appName, string action, string text)
        {
        }
    }
}
