// Stand-in for the Troubleshooter, the service that runs programs on the POS machine with rights
// the front lacks. It hosts the plug-in's own contract at the address the plug-in calls, checks
// the file and its SHA-256 signature, runs it and waits for it.
// Start: mono Troubleshooter.exe
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;
using static Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter.RunApplicationResult;

namespace Brarovo.Troubleshooter
{
    public sealed class TroubleshooterService : ITroubleshooterService
    {
        public static void Main()
        {
            using (var host = new ServiceHost(typeof(TroubleshooterService), new Uri(WcfTroubleshooterClient.TroubleshooterAddress)))
            {
                host.AddServiceEndpoint(typeof(ITroubleshooterService), new BasicHttpBinding(), string.Empty);
                host.Open();
                Console.WriteLine("Troubleshooter stand-in listening; press Enter to stop.");
                Console.ReadLine();
            }
        }

        public RunApplicationResult RunApplication(string filePath, string arguments, string signature)
        {
            if (!File.Exists(filePath))
            {
                return new RunApplicationResult(ExecuteApplicationResult.FileNotExists);
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                string fileSignature = string.Concat(sha256.ComputeHash(File.ReadAllBytes(filePath)).Select(b => b.ToString("x2")));
                if (!string.Equals(fileSignature, signature, StringComparison.OrdinalIgnoreCase))
                {
                    return new RunApplicationResult(ExecuteApplicationResult.SignatureIsInvalid);
                }
            }

            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(filePath, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    Console.WriteLine($"Ran {filePath} {arguments}: exit code {process.ExitCode}.");
                    return process.ExitCode == 0
                        ? new RunApplicationResult(ExecuteApplicationResult.Success)
                        : new RunApplicationResult(ExecuteApplicationResult.CompletedWithCode, process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return new RunApplicationResult(ExecuteApplicationResult.UnknownError);
            }
        }
    }
}
