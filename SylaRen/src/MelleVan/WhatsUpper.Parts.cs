using Easy.Logger;
using Easy.Logger.Interfaces;
using MelleVan.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace MelleVan
{
    /// <summary>
    /// Asks the server what to do (whatsUp) and carries out its tasks; the service polls it every
    /// whatsUpFrequency seconds. The task handling itself is Whatsup (WhatsUpper.cs).
    /// </summary>
    public partial class WhatsUpper
    {
        private IEasyLogger logger;
        private snmpLocalEntities snmpw;
        private List<device> localDevsList;
        private List<deviceType> localDevTypeList;
        private List<oidGroup> localOidGroupsList;
        private bool badDb;
        private int badDbCounter;
        private volatile bool RunningLock;
        private readonly SemaphoreSlim ReportUploadSemaphore = new SemaphoreSlim(1, 1);
        private AuthObj authO;
        private int postBodySizeLimit;
        private Program program;
        private PipeClient pc;

        /// <summary>The numbers sent as logType: which program's log folder a file came from.</summary>
        private enum LogType { logsDir = 0, serviceLogsDir = 1, UIlogsDir = 2 }

        /// <summary>
        /// State shared by the log task's reading loop and its WebrequestTaskRunner: the request block,
        /// the failure flags, and the log file behind each id sent.
        /// </summary>
        private class WebrequestItemPoolToken
        {
            public TransformBlock<List<BravilorAPI.Log>, BravilorAPI.LogResponse> WebrequestTaskBlock;
            public volatile bool BadApple;
            public volatile bool goodToGo;
            public Dictionary<int, string> IntegerkeyedFilenameList;
        }

        public WhatsUpper(Program program)
        {
            this.program = program;
            logger = Log4NetService.Instance.GetLogger("WhatsUpper");
            authO = BravilorAPIShared.AuthObj;
            postBodySizeLimit = Squirrel.Default.postBodySizeLimit;
            pc = new PipeClient("SylaRenUpdaterPipeBelbenor");
            LoadLocalDBElements();
        }

        /// <summary>
        /// One poll: skipped while a previous Whatsup still runs; keeps ServiceStatus' WhatsupRunning
        /// and NextWhatsupTime.
        /// </summary>
        public async Task PollAsync(CancellationTokenSource cts)
        {
            if (RunningLock)
            {
                logger.Debug("Whatsup is still running, this poll is skipped.");
                return;
            }
            Program.serviceStatus.WhatsupRunning = true;
            Program.serviceStatus.NextWhatsupTime = null;
            try
            {
                logger.Debug("Whatsup returned: " + await Whatsup(cts));
            }
            catch (Exception ex)
            {
                // A path of Whatsup that throws leaves RunningLock set; the next poll must still run.
                RunningLock = false;
                logger.Error("Exception in Whatsup: " + ex);
            }
            Program.serviceStatus.WhatsupRunning = false;
            Program.serviceStatus.NextWhatsupTime = DateTime.Now.AddSeconds(Squirrel.Default.whatsUpFrequency);
        }

        /// <summary>
        /// A new context with the devices, device types and oid groups (and the dictionaries into its
        /// Local) that Whatsup reads. A failed load sets badDb and counts it; a good one clears both.
        /// </summary>
        private void LoadLocalDBElements()
        {
            try
            {
                snmpw?.Dispose();
                snmpw = new snmpLocalEntities();
                localDevsList = snmpw.devices.Include(d => d.deviceType.oidGroups).Include(d => d.schedules).ToList();
                localDevTypeList = snmpw.deviceTypes.Include(t => t.oidGroups).Include(t => t.devices.Select(d => d.schedules)).ToList();
                localOidGroupsList = snmpw.oidGroups.Include(g => g.oidDictionaries).ToList();
                badDb = false;
                badDbCounter = 0;
            }
            catch (Exception ex)
            {
                badDb = true;
                badDbCounter++;
                logger.Error("WhatsUpper could not load the local database (" + badDbCounter + ". time): " + ex);
            }
        }

        /// <summary>
        /// Sends the local reports table in batches that keep the body under postBodySizeLimit and
        /// deletes the rows each answer's savedIds names. True when every batch was saved; the first
        /// batch that was not stops the upload.
        /// </summary>
        private async Task<bool> UploadReportsAsync()
        {
            var rows = snmpw.reports.Include(r => r.device).OrderBy(r => r.id).ToList();
            int next = 0;
            while (next < rows.Count)
            {
                var batch = new List<BravilorAPI.Report>();
                int size = JsonConvert.SerializeObject(new { password = authO, reports = batch }).Length;
                for (; next < rows.Count; next++)
                {
                    var r = rows[next];
                    var item = new BravilorAPI.Report { id = (int)r.id, macAddress = r.device.macAddress, oidDictionaryId = (int)r.oidDictionaryId, value = r.value, queryTime = r.queryTime.ToString("yyyy-MM-dd HH:mm:ss") };
                    int itemSize = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(item)) + 1;
                    if (batch.Count > 0 && size + itemSize > postBodySizeLimit)
                        break;
                    batch.Add(item);
                    size += itemSize;
                }
                var response = await SendReportListToServerAsync(batch);
                var savedIds = new HashSet<long>(response.savedIds ?? new List<long>());
                snmpw.reports.RemoveRange(rows.Where(r => savedIds.Contains(r.id)));
                snmpw.SaveChanges();
                logger.Debug("Report batch of " + batch.Count + " sent, " + savedIds.Count + " saved. result: " + response.result);
                if (response.result != "OK" || batch.Any(b => !savedIds.Contains(b.id)))
                {
                    logger.Warn("Report upload: not every report was saved. result: " + response.result + " error: " + response.error + " badresult: " + response.badresult);
                    return false;
                }
            }
            return true;
        }

        private async Task<BravilorAPI.ReportResponse> SendReportListToServerAsync(List<BravilorAPI.Report> reports)
        {
            dynamic data = new ExpandoObject();
            data.password = authO;
            data.reports = reports;
            return await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPI.ReportResponse>("report", data).ConfigureAwait(false);
        }

        /// <summary>
        /// The next rolled log files of dir (oldest first; not the newest file, which is the one being
        /// written, nor those already taken in this task), one Log entry each, keyed by the running
        /// identity in filenames, while they fit in what is left of postBodySizeLimit.
        /// </summary>
        private List<BravilorAPI.Log> ProcessLogDirectory(string dir, ref int identity, ref Dictionary<int, string> filenames, LogType logType)
        {
            var logs = new List<BravilorAPI.Log>();
            if (!Directory.Exists(dir))
                return logs;
            int overhead = JsonConvert.SerializeObject(new { password = authO, logs }).Length;
            var files = new DirectoryInfo(dir).GetFiles().OrderBy(f => f.LastWriteTime).ToList();
            var taken = filenames;
            lock (taken)
            {
                foreach (var file in files.Take(files.Count - 1).Where(f => !taken.ContainsValue(f.FullName)))
                {
                    var log = new BravilorAPI.Log { id = identity + 1, logType = (int)logType, priority = 1, macAddress = "", logDate = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), message = File.ReadAllText(file.FullName) };
                    int size = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(log)) + 1;
                    // A file that no batch could hold (the limit is at least 700000) is sent cut to its end.
                    while (size > 600000)
                    {
                        log.message = log.message.Substring(log.message.Length - (int)((long)log.message.Length * 500000 / size));
                        size = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(log)) + 1;
                    }
                    if (size + overhead > postBodySizeLimit)
                        break;
                    postBodySizeLimit -= size;
                    taken[++identity] = file.FullName;
                    logs.Add(log);
                }
            }
            return logs;
        }

        private async Task<BravilorAPI.LogResponse> GetLogResponse(List<BravilorAPI.Log> logs)
        {
            dynamic data = new ExpandoObject();
            data.password = authO;
            data.logs = logs;
            return await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPI.LogResponse>("log", data).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes every answer from the block until it completes: the files of the saved ids are deleted;
        /// a failed answer sets BadApple and stops the reading loop.
        /// </summary>
        private async Task WebrequestTaskRunner(WebrequestItemPoolToken token)
        {
            while (await token.WebrequestTaskBlock.OutputAvailableAsync().ConfigureAwait(false))
            {
                var response = await token.WebrequestTaskBlock.ReceiveAsync().ConfigureAwait(false);
                try
                {
                    lock (token.IntegerkeyedFilenameList)
                        foreach (int id in response.savedIds ?? new List<int>())
                            if (token.IntegerkeyedFilenameList.TryGetValue(id, out string file))
                                File.Delete(file);
                    if (response.result != "OK")
                        throw new Exception("log answer: " + response.result + " error: " + response.error + " badresult: " + response.badresult);
                    logger.Debug("Log batch saved: " + response.saved);
                }
                catch (Exception ex)
                {
                    // The block is still drained to its end, so its Completion can finish.
                    logger.Warn("WebrequestTaskRunner: " + ex.Message);
                    token.BadApple = true;
                    token.goodToGo = false;
                }
            }
        }
    }
}
