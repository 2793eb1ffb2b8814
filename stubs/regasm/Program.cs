// Stand-in for the registration tool (regasm): Mono has no COM and no regasm.
// mono regasm.exe <assembly> [/u]
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>Records each ProgId class of the assembly under HKCU\Software\Classes and calls its
    /// register functions; with /u calls its unregister functions and removes that key.</summary>
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: regasm.exe <assembly> [/u]");
            return 1;
        }
        bool unregister = args.Skip(1).Contains("/u");
        var assembly = Assembly.LoadFrom(args[0]);
        foreach (var type in assembly.GetExportedTypes())
        {
            var progId = type.GetCustomAttribute<ProgIdAttribute>();
            if (progId == null)
                continue;
            string key = @"Software\Classes\" + progId.Value;
            if (!unregister)
                using (var classKey = Registry.CurrentUser.CreateSubKey(key))
                {
                    classKey.SetValue("Class", type.FullName);
                    classKey.SetValue("CodeBase", assembly.Location);
                }
            var function = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.IsDefined(function)))
                method.Invoke(null, new object[] { type });
            if (unregister)
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Console.WriteLine((unregister ? "Unregistered " : "Registered ") + progId.Value);
        }
        return 0;
    }
}
