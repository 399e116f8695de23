// Stand-in for Tencent Cloud's C# SDK (TencentCloudSDK.Asr) and for the recording-file recognition
// service behind it, which can't be reached from here. CreateRecTaskSync downloads the audio at
// req.Url; DescribeTaskStatusSync answers at once: "failed" for audio that is no RIFF/WAVE file,
// else "success" with the transcript that stands beside the audio on the same server (the same URL
// with .txt for .wav, UTF-8, one sentence a line, words split on spaces), its words sharing the
// audio's duration equally and in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using TencentCloud.Asr.V20190614.Models;
using TencentCloud.Common;
using TencentCloud.Common.Profile;

namespace TencentCloud.Asr.V20190614
{
    /// <summary>
    /// Keeps every created task in one static list shared by all clients, so TaskIds run 1, 2, 3 in
    /// creation order instead of being ids issued by the service, and a status query finds its task
    /// by that position. The audio is fetched once, when the task is created, but the transcript is
    /// fetched again on every status query and its timings are rebuilt each time.
    /// </summary>
    public class AsrClient
    {
        // The service's tasks, shared by every client: TaskId - 1 indexes the downloads.
        private static readonly List<(string Url, byte[] Audio)> tasks = new List<(string, byte[])>();

        /// <summary>
        /// The credential, region and profile are ignored here, while the SDK's client keeps them
        /// to sign its calls and send them to the region's endpoint.
        /// </summary>
        public AsrClient(Credential credential, string region, ClientProfile profile)
        {
        }

        /// <summary>
        /// Only req.Url is read: EngineModelType, ResTextFormat and the other fields, which the
        /// service uses to pick the engine and the result's detail, change nothing here.
        /// </summary>
        public CreateRecTaskResponse CreateRecTaskSync(CreateRecTaskRequest req)
        {
            byte[] audio = Download(req.Url, false);
            lock (tasks)
            {
                tasks.Add((req.Url, audio));
                return new CreateRecTaskResponse { Data = new RecTask { TaskId = (ulong)tasks.Count } };
            }
        }

        public DescribeTaskStatusResponse DescribeTaskStatusSync(DescribeTaskStatusRequest req)
        {
            (string Url, byte[] Audio) task;
            lock (tasks)
            {
                task = tasks[(int)req.TaskId.Value - 1];
            }
            var status = new RecTaskStatus { TaskId = req.TaskId, StatusStr = "failed" };
            long duration = WavDurationMs(task.Audio);
            if (duration >= 0)
            {
                byte[] transcript = Download(task.Url.Substring(0, task.Url.LastIndexOf('.')) + ".txt", true);
                string[] sentences = transcript == null ? new string[0] : Encoding.UTF8.GetString(transcript)
                    .Split('\n').Select(line => line.Trim()).Where(line => line != "").ToArray();
                string[][] words = sentences.Select(s => s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
                long total = words.Sum(w => w.Length);
                long index = 0;
                var details = new List<SentenceDetail>();
                for (int i = 0; i < sentences.Length; i++)
                {
                    long start = index * duration / total;
                    var detail = new SentenceDetail { FinalSentence = sentences[i], StartMs = start, WordsNum = words[i].Length };
                    detail.Words = words[i].Select(word => new SentenceWord
                    {
                        Word = word,
                        OffsetStartMs = index * duration / total - start,
                        OffsetEndMs = ++index * duration / total - start,
                    }).ToArray();
                    detail.EndMs = start + detail.Words.Last().OffsetEndMs;
                    details.Add(detail);
                }
                status.StatusStr = "success";
                status.Result = string.Join(" ", sentences);
                status.ResultDetail = details.ToArray();
            }
            return new DescribeTaskStatusResponse { Data = status };
        }

        // A failed download throws as a failed call does; a missing transcript is null when allowed.
        private static byte[] Download(string url, bool missingIsNull)
        {
            try
            {
                using (var web = new WebClient())
                {
                    return web.DownloadData(url);
                }
            }
            catch (WebException ex) when (missingIsNull && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            catch (WebException ex)
            {
                throw new HttpRequestException(ex.Message, ex);
            }
        }

        // Milliseconds of audio from the WAV header's byte rate and data size; -1 for no RIFF/WAVE file.
        private static long WavDurationMs(byte[] wav)
        {
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            {
                return -1;
            }
            long byteRate = 0, dataSize = 0;
            int size;
            for (int at = 12; at + 8 <= wav.Length; at += 8 + size + (size & 1))
            {
                string id = Encoding.ASCII.GetString(wav, at, 4);
                size = BitConverter.ToInt32(wav, at + 4);
                if (id == "fmt " && at + 20 <= wav.Length)
                {
                    byteRate = BitConverter.ToInt32(wav, at + 16);
                }
                else if (id == "data")
                {
                    dataSize = Math.Min(size, wav.Length - at - 8);
                }
            }
            return byteRate > 0 ? dataSize * 1000 / byteRate : 0;
        }
    }
}

namespace TencentCloud.Asr.V20190614.Models
{
    public class CreateRecTaskRequest : AbstractModel
    {
        public string EngineModelType { get; set; }
        public ulong? ChannelNum { get; set; }
        public ulong? ResTextFormat { get; set; }
        public ulong? SourceType { get; set; }
        public long? ConvertNumMode { get; set; }
        public string Url { get; set; }
        public ulong? SentenceMaxLength { get; set; }
    }

    public class CreateRecTaskResponse : AbstractModel
    {
        public RecTask Data { get; set; }
    }

    public class RecTask
    {
        public ulong? TaskId { get; set; }
    }

    public class DescribeTaskStatusRequest : AbstractModel
    {
        public ulong? TaskId { get; set; }
    }

    public class DescribeTaskStatusResponse : AbstractModel
    {
        public RecTaskStatus Data { get; set; }
    }

    public class RecTaskStatus
    {
        public ulong? TaskId { get; set; }
        public string StatusStr { get; set; }
        public string Result { get; set; }
        public SentenceDetail[] ResultDetail { get; set; }
    }

    public class SentenceDetail
    {
        public string FinalSentence { get; set; }
        public long StartMs { get; set; }
        public long EndMs { get; set; }
        public long WordsNum { get; set; }
        public SentenceWord[] Words { get; set; }
    }

    public class SentenceWord
    {
        public string Word { get; set; }
        public long OffsetStartMs { get; set; }
        public long OffsetEndMs { get; set; }
    }
}
