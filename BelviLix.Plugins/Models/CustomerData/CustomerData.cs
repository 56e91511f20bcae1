using System.IO;
using BelviLix.Plugins.QPD;

namespace BelviLix.Plugins.Models.CustomerData
{
    public static class CustomerData
    {
        public static string Customer => CustomerSpecificData.ApplicationName;

        public static void ApplicationTempFilesClear()
        {
            if (Directory.Exists(QPDManager.TempFolder))
            {
                Directory.Delete(QPDManager.TempFolder, true);
            }
        }
    }
}
