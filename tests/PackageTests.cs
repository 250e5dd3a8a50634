/*
 * Checks how upgrade packages built by Env.Package are unpacked. FileAnalyzeVS802 and
 * FileAnalyzeAndroid write into temp/loader and temp/files under the test output folder, and Names
 * and Env.Files read those folders back as '/'-separated relative paths. Every analysis uses the
 * same two folders, so each assertion reads them straight after the call it checks, and a later
 * analysis is expected to replace what an earlier one left. The last test passes the unpacked
 * result to DeviceTask.check_file, whose folders Env set to these same paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VS802_Update.Tests
{
    /// <summary>
    /// The first step of an upgrade: the package analysers fill temp\loader and temp\files, and
    /// DeviceTask names what it finds there.
    /// </summary>
    public class PackageTests
    {
        /// <summary>
        /// Fixed seeds give each entry the same bytes on every run, so unpacked files can be
        /// compared byte for byte with what went into the package.
        /// </summary>
        private readonly byte[] boot = Env.Bytes(300, 11), recovery = Env.Bytes(200, 12), app = Env.Bytes(500, 13), ini = Env.Bytes(70, 14);
        private readonly string package;

        public PackageTests()
        {
            Env.Init();
            package = Env.Package(Env.Entry("bootloader.bin", boot), Env.Entry("recovery.bin", recovery),
                Env.Entry("app.bin", app), Env.Entry("1/cfg/a.ini", ini));
        }

        /// <summary>
        /// Clears error before each call, so a text left by an earlier failing analysis is never
        /// taken for this call's result.
        /// </summary>
        private static bool Analyze(FileAnalyzeVS802 analyze, string path, bool bootloader, bool recovery, int type, out string error)
        {
            error = "";
            return analyze.Analyze_all_files(path, bootloader, recovery, type, ref error);
        }

        /// <summary>
        /// Sorting gives an order that does not depend on how the file system lists the folder.
        /// </summary>
        private static string[] Names(string folder)
        {
            return Env.Files(Env.Base + "temp/" + folder).Keys.OrderBy(n => n).ToArray();
        }

        [Fact]
        public void Package_unpacks_to_the_folders_of_its_type_and_boxes()
        {
            FileAnalyzeVS802 analyze = new FileAnalyzeVS802();
            string error;
            // Type 0 with both boxes off: neither loader entry is unpacked and full_update_flag
            // stays false. app.bin and 1/cfg/a.ini go to files, and the latter keeps its
            // subfolder.
            Assert.True(Analyze(analyze, package, false, false, 0, out error));
            Assert.False(analyze.full_update_flag);
            Assert.Empty(Names("loader"));
            Dictionary<string, byte[]> files = Env.Files(Env.Base + "temp/files");
            Assert.Equal(new[] { "1/cfg/a.ini", "app.bin" }, files.Keys.OrderBy(n => n));
            Assert.Equal(app, files["app.bin"]);
            Assert.Equal(ini, files["1/cfg/a.ini"]);

            // Ticking only the bootloader box unpacks bootloader.bin alone into loader;
            // recovery.bin stays out.
            Assert.True(Analyze(analyze, package, true, false, 0, out error));
            Assert.Equal(boot, Env.Files(Env.Base + "temp/loader").Single(f => f.Key == "bootloader.bin").Value);
            Assert.Single(Names("loader"));

            // Type 1 unpacks both loader entries although both boxes are off, and it sets
            // full_update_flag.
            Assert.True(Analyze(analyze, package, false, false, 1, out error));
            Assert.True(analyze.full_update_flag);
            Assert.Equal(new[] { "bootloader.bin", "recovery.bin" }, Names("loader"));
            Assert.Equal(recovery, File.ReadAllBytes(Env.Base + "temp/loader/recovery.bin"));

            // A package without loader entries leaves loader empty and files holding only
            // other.bin, so nothing from the previous analysis survives.
            Assert.True(Analyze(analyze, Env.Package(Env.Entry("other.bin", app)), false, false, 1, out error));
            Assert.Empty(Names("loader"));
            Assert.Equal(new[] { "other.bin" }, Names("files"));
        }

        [Fact]
        public void Broken_package_and_missing_file_give_their_error_texts()
        {
            byte[] whole = File.ReadAllBytes(package);
            string truncated = Env.Base + "truncated.bin";
            // Cutting the last byte leaves the data one byte short of the sizes the records
            // declare.
            File.WriteAllBytes(truncated, whole.Take(whole.Length - 1).ToArray());
            string error;
            Assert.False(Analyze(new FileAnalyzeVS802(), truncated, true, true, 0, out error));
            Assert.Equal("解析错误！", error);
            // With 100 bytes the cut falls inside the record table: a four-entry package needs 4 +
            // 4 × 80 = 324 bytes before its data starts.
            File.WriteAllBytes(truncated, whole.Take(100).ToArray());
            Assert.False(Analyze(new FileAnalyzeVS802(), truncated, true, true, 0, out error));
            Assert.Equal("解析错误！", error);
            // A path that does not exist gives a different error text from a package that cannot
            // be parsed.
            Assert.False(Analyze(new FileAnalyzeVS802(), Env.Base + "no such package.bin", true, true, 0, out error));
            Assert.Equal("解析文件失败！", error);
        }

        [Fact]
        public void Android_package_goes_alone_into_files_as_volume_0()
        {
            string error;
            // Both folders are filled first, to show that the Android analysis clears them.
            Assert.True(Analyze(new FileAnalyzeVS802(), package, true, true, 0, out error));
            FileAnalyzeAndroid analyze = new FileAnalyzeAndroid();
            analyze.import_file_name = package;
            analyze.import_safefile_name = "app.apk";
            // The import file is taken whole under import_safefile_name, so files holds app.apk
            // only, not the package's entries.
            Assert.True(analyze.Aanalyze());
            Assert.Empty(Names("loader"));
            Assert.Equal(new[] { "app.apk" }, Names("files"));

            DeviceTask.DEVICE_TASK_DESC desc = new DeviceTask.DEVICE_TASK_DESC();
            desc.dest_ip = "127.0.0.9";
            desc.dest_port = Env.DEVICE_PORT;
            // check_file is given the name with a volume prefix, 0:app.apk, and accepts the file
            // just unpacked into files.
            DeviceTask task = new DeviceTask(desc, Env.Manager.udp_connect, null, null, false);
            Assert.True(task.check_file("0:app.apk"));
        }
    }
}
