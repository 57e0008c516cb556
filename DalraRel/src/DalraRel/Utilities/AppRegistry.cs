using Microsoft.Win32;

namespace DalraRel.Utilities
{
    /// <summary>
    /// The program's settings under HKLM\SOFTWARE\DalraRel.
    /// </summary>
    public static class AppRegistry
    {
        private const string KeyPath = @"SOFTWARE\DalraRel";

        public static void SetLocalMachineString(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static string GetLocalMachineString(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name) as string;
            }
        }
    }
}
