using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace KuaipopupSetup.Tests;

public class InstallerTests
{
    [Fact]
    public void BuiltInstallerCarriesTheProgramWhereInstallAsyncLooksForIt()
    {
        // The path to the built setup assembly comes from assembly metadata set at build time.
        var dll = typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "SetupDll").Value!;
        var setup = Assembly.LoadFile(Path.GetFullPath(dll));

        // InstallAsync 取第一个以 .zip 结尾的嵌入资源，解压到所选目录下
        var res = setup.GetManifestResourceNames().First(n => n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        using var zip = new ZipArchive(setup.GetManifestResourceStream(res)!);
        // Entries must start with AppFolderName, because InstallAsync extracts into the chosen
        // base directory and expects installTop\Kuaipopup\Kuaipopup.exe.
        Assert.Contains(zip.Entries, e => e.FullName == "快麦拼多多店铺查询/Kuaipopup/Kuaipopup.exe");
        Assert.Contains(zip.Entries, e => e.FullName == "快麦拼多多店铺查询/Kuaipopup/Kuaipopup.dll");
    }
}
