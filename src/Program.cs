/*
 * Updates an application in place. It needs administrator rights. It downloads a zip into a
 * uniquely named temp file, extracts it over the folder of the old executable, writes a flag file
 * there and relaunches that executable elevated. Failures are printed and logged to the app
 * folder, and the temp zip is always deleted.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Principal;

class Program
{
    [STAThread]
    static async Task Main(string[] args)
    {
        // The arguments are positional: the URL, the full path of the executable to replace, and a
        // version string that is used only in the success message.
        if (args.Length < 3)
        {
            Console.WriteLine("Thiếu tham số. Cú pháp: Updater.exe <downloadUrl> <oldAppPath> <newVersion>");
            return;
        }

        // Kiểm tra quyền Admin
        if (!IsRunningAsAdministrator())
        {
            Console.WriteLine("❌ Không có quyền Administrator, dừng cập nhật.");
            return;
        }

        string downloadUrl = args[0];
        string oldAppPath = args[1];
        string newVersion = args[2];
        string appFolder = Path.GetDirectoryName(oldAppPath);
        // A new GUID on each run keeps separate downloads from sharing one temp path.
        string tempZip = Path.Combine(Path.GetTempPath(), $"TorteLix_Update_{Guid.NewGuid()}.zip");

        try
        {
            Console.WriteLine("🔹 Đang tải bản cập nhật...");
            using (var client = new HttpClient())
            using (var stream = await client.GetStreamAsync(downloadUrl))
            using (var fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
                await stream.CopyToAsync(fs);

            // Next it waits a fixed 1.5 s and extracts with overwrite on, so existing files are
            // replaced. The runas verb requires UseShellExecute.
            Console.WriteLine("✅ Tải xong, tiến hành cập nhật...");

            // Chờ app chính tắt
            System.Threading.Thread.Sleep(1500);

            // Giải nén ghi đè
            ZipFile.ExtractToDirectory(tempZip, appFolder, true);

            // Tạo file flag để app tự chạy lại sau khi update
            File.WriteAllText(Path.Combine(appFolder, "run_admin_after_update.flag"), "1");
            
            // Tự chạy lại app chính
            Process.Start(new ProcessStartInfo
            {
                FileName = oldAppPath,
                Verb = "runas",
                UseShellExecute = true
            });

            Console.WriteLine("✅ Cập nhật thành công lên phiên bản " + newVersion);
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ Lỗi cập nhật: " + ex.Message);
            // Ghi log file lỗi
            File.WriteAllText(Path.Combine(appFolder, "update_error.log"), ex.ToString());
        }
        finally
        {
            // Delete errors are swallowed so that cleanup cannot change the outcome already
            // reported.
            try { File.Delete(tempZip); } catch { }
        }
    }

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role.
    /// </summary>
    static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
