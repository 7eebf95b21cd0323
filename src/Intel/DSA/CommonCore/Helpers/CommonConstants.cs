using System;

namespace Intel.DSA.CommonCore.Helpers
{
    public static class CommonConstants
    {
        public const string IDSA_SETTINGS_KEY = @"SOFTWARE\Intel\Driver and Support Assistant\Settings";

        /// <summary>
        /// Program Files (x86) on 64-bit Windows, Program Files on 32-bit Windows.
        /// </summary>
        public static string ProgramFilesDir
        {
            get
            {
                return Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles);
            }
        }
    }
}
