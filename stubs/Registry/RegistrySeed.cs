// Stands in for Windows, Exchange and the PellaLor installer writing their HKLM values: loads a
// .reg file (seed.reg) into the registry, which under Mono lives in MONO_REGISTRY_PATH.
// Only what seed.reg uses is read: [HKEY_LOCAL_MACHINE\...] keys, "name"="text" and
// "name"=dword:hex values; %VAR% is replaced from the environment and must be set.
namespace PellaLor.Stubs {
    using System;
    using System.IO;
    using Microsoft.Win32;

    public sealed class RegistrySeed {
        const string Root = @"HKEY_LOCAL_MACHINE\";

        public static int Main(string[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: RegistrySeed.exe <file.reg>");
                return 2;
            }
            RegistryKey key = null;
            foreach (string raw in File.ReadAllLines(args[0])) {
                string line = Environment.ExpandEnvironmentVariables(raw.Trim());
                if (line.StartsWith("[")) {
                    if (key != null)
                        key.Close();
                    key = Registry.LocalMachine.CreateSubKey(line.Trim('[', ']').Substring(Root.Length));
                } else if (line.StartsWith("\"")) {
                    if (line.IndexOf('%') >= 0)
                        throw new ArgumentException("Unset environment variable in: " + raw);
                    int split = line.IndexOf("\"=");
                    string name = line.Substring(1, split - 1);
                    string data = line.Substring(split + 2);
                    if (data.StartsWith("dword:"))
                        key.SetValue(name, Convert.ToInt32(data.Substring(6), 16), RegistryValueKind.DWord);
                    else
                        key.SetValue(name, data.Trim('"').Replace(@"\\", @"\"), RegistryValueKind.String);
                }
            }
            if (key != null)
                key.Close();
            return 0;
        }
    }
}
