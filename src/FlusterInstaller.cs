using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO.Compression;

class FlusterInstaller
{

    // Setting up parameters for the setup
    private static string fluster_version = "1.0.0";
    private static string fluster_server = Environment.GetEnvironmentVariable("FLUSTER_SERVER") ?? "https://project.example/uwp";
    private static string fluster_msix = fluster_server + "/releases/download/test/Fluster.msix";

    static async Task Main(string[] args)
    {
        string flusterDirectory = "C:\\Fluster";

        Console.Title = "Fluster Installer [https://project.example/uwp]";
        Console.WriteLine("[Fluster] Preparing everything for the setup...");

        // Check if an update is available
        await IsUpdated();

        // Prepare for the setup, check if an Fluster folder already exists
        await PrepareSetup();

        // Installer has finished checking, download the necessary files
        await DownloadArchive(fluster_msix, Path.Combine(flusterDirectory, "temp.msix"));

        // Extraction, then launch necessary powershell command to register the application
        await SetupFluster(Path.Combine(flusterDirectory, "temp.msix"), flusterDirectory);
    }
    private static async Task IsUpdated()
    {
        using (HttpClient client = new HttpClient())
        {
            try
            {
                // Fetch the latest version
                string latestVersion = (await client.GetStringAsync(fluster_server + "/main/version.txt")).Trim();

                // Compare with the current version in the app
                if (fluster_version != latestVersion)
                {
                    Console.WriteLine("[Fluster] You are using an outdated version. Please download the newest one on https://project.example/uwp");
                    // The pause keeps the message readable before the window closes.
                    await Task.Delay(3000);
                    Environment.Exit(1);
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HTTP failures are caught here, and setup then continues without the version
                // check.
                Console.WriteLine("Error checking for updates: " + ex.Message);
            }
        }
    }
    private static async Task PrepareSetup()
    {
        // Create Fluster directory, abort if it already exists
        if (!Directory.Exists("C:\\Fluster"))
        {
            Directory.CreateDirectory("C:\\Fluster");
            return;
        }

        Console.WriteLine("[Fluster] You already have an Fluster installation on your machine, delete the folder C:\\Fluster if this is not the case");
        await Task.Delay(3000);
        Environment.Exit(1);
    }
    private static async Task SetupFluster(string msix, string setupPath)
    {
        try
        {
            // Extract the package into the setup directory
            ZipFile.ExtractToDirectory(msix, setupPath);

            // Remove .msix after extraction, we don't need it anymore
            File.Delete(msix);

            Console.WriteLine("[Fluster] Setting up Fluster...");

            // Register the application on the machine
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = $"-Command Add-AppxPackage -path C:\\Fluster\\AppxManifest.xml -register",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                process.Start();
                process.BeginOutputReadLine();
                // Stdout is drained asynchronously while stderr is read to the end here, so
                // neither pipe fills and stalls PowerShell before WaitForExit.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // Registration failed, for example because developer mode is off
                if (process.ExitCode != 0)
                {
                    throw new Exception(error);
                }

                Console.WriteLine("[Fluster] Installed Fluster on your machine, you can now open it as if you were going to use the normal app");

                await Task.Delay(3000);
                // The process ends here, so the catch never sees a successful install.
                Environment.Exit(0);
            }

        } catch (Exception ex)
        {
            Console.WriteLine($"[Fluster] Something went wrong while we attempted to setup Fluster: {ex}");
            await Task.Delay(3000);
            Environment.Exit(1);
        }
    }
    private static async Task DownloadArchive(string endpoint, string destination)
    {
        // The file is created before the request, so C:\Fluster must already exist.
        using (HttpClient client = new HttpClient())
        using (FileStream fileStream = new FileStream(destination, FileMode.Create))
        {
            try
            {
                // Download from endpoint
                HttpResponseMessage response = await client.GetAsync(endpoint);
                // A non-success status throws HttpRequestException, which leads into the cleanup
                // below.
                response.EnsureSuccessStatusCode();

                Console.WriteLine("[Fluster] Downloading Fluster binaries..");

                // Copy content to file
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    Console.WriteLine($"[Fluster] Copying Fluster binaries..");
                    await stream.CopyToAsync(fileStream);
                }
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine(e.Message);

                // Remove the folder again, so a later run is not blocked by it
                fileStream.Close();
                // The file handle is closed first so the folder can be deleted. The whole folder
                // goes because PrepareSetup only continues when it created the folder in this run.
                Directory.Delete("C:\\Fluster", true);
                await Task.Delay(3000);
                Environment.Exit(1);
            }
        }
    }
}
