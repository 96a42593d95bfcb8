using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;

// The tests run the updater under Mono, with shell scripts and /bin/sleep.
[assembly: SupportedOSPlatform("linux")]

namespace TelroLin.Tests
{
    /// <summary>
    /// A fresh temporary folder that is Mono's Personal folder (HOME) for one run of the built
    /// updater, with an install folder holding tools/rar.exe (the stand-in) and a program to start
    /// that writes a marker file.
    /// </summary>
    sealed class Updater : IDisposable
    {
        public static readonly string Exe = Metadata("TelroLinExe");

        public readonly string Root = Directory.CreateTempSubdirectory("telrolin").FullName;

        public string Install => Path.Combine(Root, "install");

        public string DataHome;

        public string Marker => Path.Combine(Root, "marker");

        public string Program => Path.Combine(Root, "start.sh");

        public string LogFile => Path.Combine(Root, "LR_Data", "err2.0.txt");

        public string RecordFile => Path.Combine(Root, "LR_Data", "updaterecord.cfg");

        public string StagingFolder => Path.Combine(DataHome, "ZoosLR_update_backupcopy");

        public Updater()
        {
            DataHome = Path.Combine(Root, "share");
            Directory.CreateDirectory(Path.Combine(Install, "tools"));
            File.Copy(Metadata("RarStub"), Path.Combine(Install, "tools", "rar.exe"));
            File.WriteAllText(Program, "#!/bin/sh\ntouch '" + Marker + "'\n");
            File.SetUnixFileMode(Program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Writes update.rar with the main executable (a copy of the updater, which has a product
        /// version), a.txt and sub\s.txt.
        /// </summary>
        public void WriteUpdate()
        {
            WriteRar(Path.Combine(Install, "update.rar"),
                ("忠仕智能云客.exe", File.ReadAllBytes(Exe)),
                ("a.txt", Encoding.UTF8.GetBytes("new")),
                (@"sub\s.txt", Encoding.UTF8.GetBytes("sub")));
        }

        public void Run()
        {
            Run("lr|" + Install + "|" + Program);
        }

        /// <summary>
        /// Runs the updater as the client does; its output is read to the end, so the program it
        /// starts, which shares that output, has finished too.
        /// </summary>
        public void Run(string argument)
        {
            var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Exe);
            info.ArgumentList.Add(argument);
            info.Environment["HOME"] = Root;
            info.Environment["XDG_DATA_HOME"] = DataHome;
            info.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(info)!;
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        static string Metadata(string key)
        {
            return typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        }

        /// <summary>
        /// Writes a RAR 4 archive with its entries stored, as shared/rar4-store.md lays it out.
        /// </summary>
        static void WriteRar(string path, params (string name, byte[] data)[] entries)
        {
            using var file = new BinaryWriter(File.Create(path));
            file.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
            file.Write(Block(0x73, 0, new byte[6]));
            foreach (var (name, data) in entries)
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                var body = new MemoryStream();
                var writer = new BinaryWriter(body);
                writer.Write(data.Length);
                writer.Write(data.Length);
                writer.Write((byte)2);
                writer.Write(Crc32(data));
                writer.Write(0x5A8D0000);
                writer.Write((byte)20);
                writer.Write((byte)0x30);
                writer.Write((ushort)nameBytes.Length);
                writer.Write(0x20);
                writer.Write(nameBytes);
                ushort flags = (ushort)(name.Any(c => c > 127) ? 0x8200 : 0x8000);
                file.Write(Block(0x74, flags, body.ToArray()));
                file.Write(data);
            }
            file.Write(Block(0x7B, 0x4000, Array.Empty<byte>()));
        }

        static byte[] Block(byte type, ushort flags, byte[] body)
        {
            var rest = new MemoryStream();
            var writer = new BinaryWriter(rest);
            writer.Write(type);
            writer.Write(flags);
            writer.Write((ushort)(7 + body.Length));
            writer.Write(body);
            byte[] header = rest.ToArray();
            return BitConverter.GetBytes((ushort)Crc32(header)).Concat(header).ToArray();
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
