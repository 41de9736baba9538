// Stand-in for the support assistant's update service (HP.SupportAssistant). It keeps its state in
// one text file, named by the HPSA_UPDATES_FILE environment variable (default: HPSAUpdates.txt in
// the temp folder): the first line is the date of the last analysis (empty: never ran), each
// further line one pending update, its fields separated by tabs in the order
// UpdateId, Importance, PackageTitle, PackageVersion, PackageDescription, PackageSize, SoftwareId, InstallerCode,
// and a ninth field "fail" for an update whose installation fails (ApplyUpdates leaves it pending).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HP.SupportAssistant
{
    public class HPSAMessage
    {
    }

    public class HPSADevice
    {
    }

    public class HPSAUpdate
    {
        public string UpdateId { get; set; }
        public int Importance { get; set; }
        public string PackageTitle { get; set; }
        public string PackageVersion { get; set; }
        public string PackageDescription { get; set; }
        public string PackageSize { get; set; }
        public string SoftwareId { get; set; }
        public string InstallerCode { get; set; }
    }

    public class AppUpdates : IDisposable
    {
        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("HPSA_UPDATES_FILE") ?? Path.Combine(Path.GetTempPath(), "HPSAUpdates.txt"); }
        }

        private static List<string> ReadLines()
        {
            List<string> lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
            if (lines.Count == 0)
            {
                lines.Add("");
            }
            return lines;
        }

        public List<HPSAUpdate> GetUpdatesList(string deviceId, string category)
        {
            return ReadLines().Skip(1).Where(line => line.Length > 0).Select(line =>
            {
                string[] f = line.Split('\t').Concat(Enumerable.Repeat("", 8)).ToArray();
                return new HPSAUpdate
                {
                    UpdateId = f[0], Importance = Convert.ToInt32(f[1]), PackageTitle = f[2], PackageVersion = f[3],
                    PackageDescription = f[4], PackageSize = f[5], SoftwareId = f[6], InstallerCode = f[7]
                };
            }).ToList();
        }

        /// <summary>
        /// Installs (removes from the pending list) the updates named, except those marked "fail";
        /// true when each was pending and installed.
        /// </summary>
        public bool ApplyUpdates(string[] updateIds)
        {
            List<string> lines = ReadLines();
            List<string> kept = lines.Skip(1).Where(line => !updateIds.Contains(line.Split('\t')[0]) || line.Split('\t').ElementAtOrDefault(8) == "fail").ToList();
            int applied = lines.Count - 1 - kept.Count;
            File.WriteAllLines(FilePath, new[] { lines[0] }.Concat(kept));
            return applied == updateIds.Length;
        }

        /// <summary>
        /// An analysis here finishes within RunAnalysis, so none is ever seen running.
        /// </summary>
        public bool IsAnalysisRunning()
        {
            return false;
        }

        public bool RunAnalysis(string deviceId, int priority)
        {
            List<string> lines = ReadLines();
            lines[0] = DateTime.Now.ToString("yyyy-MM-dd");
            File.WriteAllLines(FilePath, lines);
            return true;
        }

        /// <summary>
        /// 1 January of this year when no analysis ever ran.
        /// </summary>
        public DateTime GetLastAnalysisDate()
        {
            DateTime date;
            return DateTime.TryParse(ReadLines()[0], out date) ? date : new DateTime(DateTime.Now.Year, 1, 1);
        }

        public List<HPSADevice> GetDevicesList()
        {
            return new List<HPSADevice>();
        }

        public void Dispose()
        {
        }
    }
}
