/*
 * Watches six upload folders under the configured FtpFolder for new .wav files. It submits each
 * one to Tencent Cloud speech recognition and turns the result into .srt subtitles or .txt
 * transcripts, then bills the client in MySQL. A button toggles a background scanner that, every
 * 60 s, asks fileListWriter for paths missing from a daily list file and hands them to OnCreated
 * on the UI thread. OnCreated waits out file locks and requests a task; autosrtResult polls that
 * task, saves its JSON and passes it to srtParse, which picks writers by folder. Writers call
 * Cost, then Account. Failures append notes through APIerrormessage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.IO;
using TencentCloud.Asr.V20190614;
using TencentCloud.Asr.V20190614.Models;
using TencentCloud.Common;
using TencentCloud.Common.Profile;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System.Configuration;

namespace WinFormssever
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Declared in this part rather than in the designer part; InitializeComponent creates
        /// them, sets their layout and wires the Click handler, so it must run before either is
        /// used.
        /// </summary>
        private Button button1;
        private TextBox textBox1;
        /// <summary>
        /// true means the next click starts watching. Each click acts on the current value and then
        /// flips it, so clicks alternate between start and stop.
        /// </summary>
        private bool buttonClicked = true;
        /// <summary>
        /// Holds the source whose token the running scanner reads. A start click replaces it with a
        /// fresh source, because a cancelled source stays cancelled and cannot be reset. A stop
        /// click cancels the one the running scanner captured.
        /// </summary>
        private CancellationTokenSource watching = new CancellationTokenSource();
        /// <summary>
        /// Failure count per input path, used by autosrtResult. An entry is added at 1 on the first
        /// failed recognition, raised on each later failure of the same path, and removed once it
        /// reaches 3.
        /// </summary>
        private List<(string, int)> failedFilelist = new List<(string, int)>();
        /// <summary>
        /// Read once, when the form is created, from the usersql entry of the application
        /// configuration. If that entry is missing, ConnectionStrings returns null and creating the
        /// form throws. Cost and Account each open their own connection with this string.
        /// </summary>
        private string connStr = ConfigurationManager.ConnectionStrings["usersql"].ConnectionString;

        public Form1()
        {
            InitializeComponent();
            // Turns off the WinForms check that, under a debugger, throws when a control is used
            // from a thread other than the one that created it.
            CheckForIllegalCrossThreadCalls = false;
        }
        private void button1_Click(object sender, EventArgs e)
        {
            // Stays false on a stopping click, so the task started below sees watch false and
            // exits at once without scanning. Only a starting click gives the task a running loop.
            bool watch = false;
            if (buttonClicked)
            {
                // The caption shows the state: Watching while a scanner runs, Watcher after it has
                // been stopped.
                button1.Text = "Watching";
                watch = true;
                // A new source is needed because the previous one was cancelled by the last stop
                // click, and a cancelled token never returns to the uncancelled state.
                watching = new CancellationTokenSource();
            }
            else
            {
                button1.Text = "Watcher";
                watching.Cancel();
            }
            buttonClicked = !buttonClicked;

            // Six scan roots, one per app folder, each of the form FtpFolder\<app>\transfiles.
            // fileListWriter reads them by index 0 to 5. OnCreated, srtParse and APIerrormessage
            // later take path part 2 as the app folder and part 4 as the client. That holds only
            // when FtpFolder itself has two parts, such as a drive and one folder, as in
            // C:\ftp\zh_subtitle\transfiles\client1\a_zh.wav.
            string[] directories = { ConfigurationManager.AppSettings["FtpFolder"] + @"\zh_subtitle\transfiles", ConfigurationManager.AppSettings["FtpFolder"] + @"\zh_translate\transfiles",
                                         ConfigurationManager.AppSettings["FtpFolder"] + @"\multilang_zh\transfiles",ConfigurationManager.AppSettings["FtpFolder"] + @"\multilang_subtitle\transfiles",
                                         ConfigurationManager.AppSettings["FtpFolder"] + @"\multitranslate\transfiles", ConfigurationManager.AppSettings["FtpFolder"] + @"\multilang_txt\transfiles" };
            // Only Filetypes[0] is used by fileListWriter; the same pattern is passed to
            // Directory.EnumerateFiles for every root.
            string[] Filetypes = { "*.wav" };

            // LongRunning gives the scanner its own thread. OnCreated is async void and returns at
            // its first await, so the 60 s sleep starts while files are still being handled and
            // scans may overlap. Paths already claimed in today's list are not returned again by
            // the next scan. The next click cancels this scanner's token: the scanner ends after
            // its current sleep without scanning again.
            CancellationToken stop = watching.Token;
            // StartNew returns at once, so the click handler never waits for the scanner. The task
            // is not stored anywhere, and only the cancelled token ends its loop.
            Task.Factory.StartNew(() =>
            {
                // Both conditions are fixed for this task: watch is this click's own local and
                // stop is this scanner's own token. A later start click therefore cannot revive
                // this loop.
                while (watch && !stop.IsCancellationRequested)
                {
                    // Runs on the scanner thread. The call also records the returned paths in
                    // today's list, so they count as handled from this moment, even before
                    // OnCreated has looked at them.
                    string[] newFiles = fileListWriter(directories, Filetypes);
                    if (newFiles.Length != 0)
                    {
                        // BeginInvoke queues OnCreated on the UI thread and returns without
                        // waiting, so the scanner goes straight on to its sleep. newFiles is
                        // declared inside the loop, so each queued call keeps its own batch.
                        BeginInvoke(new Action(() => OnCreated(newFiles)));
                    }
                    Thread.Sleep(60000);
                }
            }, TaskCreationOptions.LongRunning);

        }

        /// <summary>
        /// Returns the .wav paths under the six roots that are not yet in today's list, and adds
        /// them to that list before returning. Needs six entries in rootDirectories, and every root
        /// must exist; otherwise EnumerateFiles throws.
        /// </summary>
        private static string[] fileListWriter(string[] rootDirectories, string[] Filetypes)
        {


            // 列出目录中的所有文件
            string[] zhSubtitleFiles = Directory.EnumerateFiles(rootDirectories[0], Filetypes[0], SearchOption.AllDirectories).ToArray();
            // Each root is searched through all of its subfolders, so a .wav inside a nested
            // client subfolder is found too. EnumerateFiles throws if a root is missing or
            // unreadable, and the exception ends the scanner task.
            string[] zhTranslateFiles = Directory.EnumerateFiles(rootDirectories[1], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] multilangZhFiles = Directory.EnumerateFiles(rootDirectories[2], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] multilangSubtitleFiles = Directory.EnumerateFiles(rootDirectories[3], Filetypes[0], SearchOption.AllDirectories).ToArray();
            // Index 5 is read before index 4, so multilang_txt paths come before multitranslate
            // paths in the concatenation. OnCreated handles a batch in this order.
            string[] multilangTxtFiles = Directory.EnumerateFiles(rootDirectories[5], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] multitranslateFiles = Directory.EnumerateFiles(rootDirectories[4], Filetypes[0], SearchOption.AllDirectories).ToArray();

            // The concatenation can hold the same path twice, but Except below yields distinct
            // values, so a path is handed on at most once per scan.
            string[] filelist = zhSubtitleFiles.Concat(zhTranslateFiles).Concat(multilangZhFiles).Concat(multilangSubtitleFiles).Concat(multilangTxtFiles).Concat(multitranslateFiles).ToArray();
            // Forward slashes become backslashes, so paths compare equal with the lines already in
            // the list. It also lets later Split calls on the backslash find the folder parts at
            // the expected positions.
            string[] filesNew = filelist.Select(f => f.Replace('/', '\\')).ToArray();
            //查找文件夹中昨天以创的文件
            DateTime presentDay = DateTime.Today;
            // This date format must match the one Initialtodayfilelist uses when it builds the list
            // names.
            string presentday = presentDay.ToString("yyyy-MM-dd");
            // The list folder is FtpFolder\filelist\autosrt, outside the six transfiles roots, so
            // it is never scanned for audio.
            string fileListPath = ConfigurationManager.AppSettings["FtpFolder"] + @"\filelist\autosrt";
            string presentfilename = "filelist_" + presentday + ".ini";
            string presentfilePath = Path.Combine(fileListPath, presentfilename);
            if (!Directory.Exists(fileListPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(fileListPath);
            }
            // The first scan of each day builds today's list from an earlier day's list. Paths
            // seen before midnight are therefore not treated as new after it.
            if (!File.Exists(presentfilePath))
            {
                Initialtodayfilelist(fileListPath);
            }
            // Each line holds one path already handed on. The lines were written by the append
            // below or copied in by Initialtodayfilelist.
            string[] presentfilelist = File.ReadAllLines(presentfilePath);

            // Except compares with ordinal, case-sensitive string equality and yields the distinct
            // paths from filesNew that are not in the list. Example: files a.wav and b.wav, with
            // the list holding a.wav, give b.wav. The list array is read before appending, so
            // enumerating this query a second time gives the same result.
            IEnumerable<string> filelistExcept = filesNew.Except(presentfilelist);
            string[] filelistExceptNew = filelistExcept.ToArray();
            if (filelistExceptNew.Length != 0)
            {
                foreach (string s in filelistExcept)
                {
                    // One path per line, the same format ReadAllLines expects on the next scan.
                    // Each call opens, appends and closes the file.
                    File.AppendAllText(presentfilePath, s + Environment.NewLine);

                }
                // The paths returned are exactly the ones just appended, so the list file and the
                // batch handed to OnCreated agree.
                return filelistExcept.ToArray();
            }
            else
                return [];

        }
        /// <summary>
        /// Creates today's list file and seeds it with the previous day's list. If that file is
        /// absent, it uses the list with the latest date in the folder. Names must look like
        /// filelist_yyyy-MM-dd.ini, because the date is read as the text after the first
        /// underscore.
        /// </summary>
        private static void Initialtodayfilelist(string fileListPath)
        {
            // Dates come from DateTime.Today, the local calendar day, in the same yyyy-MM-dd form
            // that fileListWriter uses to look the file up.
            DateTime presentDay = DateTime.Today;
            DateTime lastDay = presentDay.AddDays(-1);
            string presentday = presentDay.ToString("yyyy-MM-dd");
            string lastday = lastDay.ToString("yyyy-MM-dd");
            string presentfilename = "filelist_" + presentday + ".ini";
            string lastfilename = "filelist_" + lastday + ".ini";
            string presentfilePath = Path.Combine(fileListPath, presentfilename);
            string lastfilePath = Path.Combine(fileListPath, lastfilename);
            // Appending an empty string creates the file if it is missing, so today's list exists
            // even when nothing is copied into it.
            File.AppendAllText(presentfilePath, "");
            if (File.Exists(lastfilePath))
            {
                // The previous day's list is copied whole, including every path that day had
                // itself inherited, so the list keeps growing from day to day.
                string lastfileList = File.ReadAllText(lastfilePath);
                File.AppendAllText(presentfilePath, lastfileList);
            }
            else
            {
                // Any exception in this fallback is swallowed. Today's list then stays as created,
                // empty, so the next scan returns every .wav under the roots as new.
                try
                {
                    // Every other file in the list folder is considered, whatever its extension.
                    // Today's file is excluded because it was just created empty.
                    var fileslist = Directory.GetFiles(fileListPath).Where(f => Path.GetFileName(f) != presentfilename).ToArray();
                    if (fileslist.Length != 0)
                    {
                        // The first file's date seeds the running maximum, and the loop keeps
                        // whichever date is later. Example: lists dated the 3rd and the 7th of a
                        // month leave the 7th.
                        string child = Path.GetFileNameWithoutExtension(fileslist[0]);
                        string firsttime = child.Split('_')[1];
                        // DateTime.Parse uses the current culture and accepts the yyyy-MM-dd form.
                        // A name with no underscore, or whose second part is not a date, throws
                        // here, and the catch below skips the whole copy.
                        DateTime fileheadtime = DateTime.Parse(firsttime);
                        foreach (var item in fileslist)
                        {
                            string filetime = Path.GetFileNameWithoutExtension(item);
                            string stime = filetime.Split('_')[1];
                            DateTime headtime = DateTime.Parse(stime);
                            // CompareTo is negative when the current maximum is earlier than this
                            // file's date; only in that case is the maximum moved forward.
                            int comparetime = fileheadtime.CompareTo(headtime);
                            if (comparetime >= 0) { }
                            else
                            {
                                // Round-trips through yyyy-MM-dd text so only the date part is
                                // kept, matching how the file name is rebuilt below.
                                string newsttime = headtime.ToString("yyyy-MM-dd");
                                fileheadtime = DateTime.Parse(newsttime);
                            }

                        }
                        string lastdate = fileheadtime.ToString("yyyy-MM-dd");
                        string lastfilenameforexception = "filelist_" + lastdate + ".ini";
                        string lastfilePathforexception = Path.Combine(fileListPath, lastfilenameforexception);
                        // The chosen file is found again by rebuilding its name from the date. A
                        // name whose date was written in another form than yyyy-MM-dd is not
                        // found, throws, and ends in the catch.
                        string lastfileListexception = File.ReadAllText(lastfilePathforexception);
                        File.AppendAllText(presentfilePath, lastfileListexception);
                    }
                }
                catch (Exception ex)
                { }

            }
        }

        /// <summary>
        /// Handles one scan batch, one file at a time. For each file it waits for the upload to be
        /// released, checks the size, builds the public URL, picks a recognition model and submits,
        /// then hands the TaskId to autosrtResult. As an async void method it returns to
        /// BeginInvoke at its first await, and exceptions escaping it reach no caller.
        /// autosrtResult also calls it with a one-path array to retry a failed task.
        /// </summary>
        private async void OnCreated(string[] fileList)
        {
            foreach (string file in fileList)
            {
                // Empty entries are skipped, but they still incur the 10 s wait at the end of the
                // loop body.
                if (file != "")
                {
                    string inputFileFullPath = file;
                    // Part 2 is the app folder and part 4 the client name, given a two-part
                    // FtpFolder. For C:\ftp\zh_translate\transfiles\client1\x_zh.wav these are
                    // zh_translate and client1. A path with fewer parts throws
                    // IndexOutOfRangeException here.
                    string folderName = file.Split('\\')[2];
                    string clientName = inputFileFullPath.Split('\\')[4];
                    // Stays 0 unless a request method returns a task id; 0 means no recognition
                    // task was created.
                    UInt64 TaskId = 0;
                    bool fileLocked = false;
                    // Attempt counter for the lock probe. After the loop it also shows whether the
                    // probe gave up.
                    int k = 0;
                    do
                    {
                        fileLocked = false;
                        k++;

                        // Opening with FileShare.None succeeds only if no other handle has the
                        // file open, for example the upload still writing it. The stream is closed
                        // at once, so this is only a probe.
                        try
                        {
                            // 以只读方式打开文件，并且不允许共享
                            using (FileStream stream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                            {
                            }
                        }
                        catch (IOException)
                        {
                            // 文件被占用
                            fileLocked = true;
                        }
                        // The 2 s wait runs after every attempt, including a successful one. 300
                        // attempts allow about 10 minutes; a file still locked then, a file of
                        // 0 bytes, or one deleted before its turn (it fails to open too), gets
                        // note #2002.
                        await Task.Delay(2000);

                    } while (fileLocked && k < 300);
                    // A file deleted during the wait has Exists false and is treated as size 0.
                    FileInfo fileInfo = new FileInfo(file);
                    long fileSize = fileInfo.Exists ? fileInfo.Length : 0;
                    // k < 300 separates a loop that ended because the file opened from one that
                    // ran out of attempts.
                    if (k < 300 && fileSize != 0)
                    {
                        textBox1.Text += "发现新文件" + Environment.NewLine;
                        string fullPath = file;
                        // 调用 Path.GetFileNameWithoutExtension 方法获取不带扩展名的文件名
                        string fileName = Path.GetFileNameWithoutExtension(fullPath);
                        // Only the file name is URL-encoded; folder names go into the URL as they
                        // are. Uri.EscapeDataString turns a space into %20.
                        string encodedFileName = Uri.EscapeDataString(fileName);
                        // Forward slashes are replaced so the FtpFolder prefix below can be
                        // removed with a plain string replace.
                        string folderPath = Path.GetDirectoryName(fullPath).Replace('/', '\\');
                        textBox1.Text += fullPath;
                        textBox1.AppendText(Environment.NewLine);
                        // The URL is ServerUrl plus the path under FtpFolder. The server at
                        // ServerUrl therefore has to expose that tree under the same relative
                        // paths for the recognition service to fetch the audio.
                        string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
                        string ftpFolder = ConfigurationManager.AppSettings["FtpFolder"];
                        // Strips the FtpFolder prefix and leaves, for example,
                        // \zh_subtitle\transfiles\client1. Replace removes every occurrence of the
                        // prefix text, not just the leading one.
                        string relativePath = folderPath.Replace(ftpFolder, "");
                        string speechUrl_1 = serverUrl + relativePath + '/' + encodedFileName + ".wav";
                        string itemtoReplace = "\\";
                        string usetoReplace = "/";
                        // Example: C:\FtpFolder\zh_subtitle\transfiles\client1\a b_zh.wav becomes
                        // serverUrl + /zh_subtitle/transfiles/client1/a%20b_zh.wav. This URL is what
                        // the recognition request sends as req.Url.
                        string speechUrl = speechUrl_1.Replace(itemtoReplace, usetoReplace);
                        textBox1.Text += speechUrl;
                        textBox1.AppendText(Environment.NewLine);
                        string directoryPath = Path.GetDirectoryName(inputFileFullPath);
                        // Results for each audio file are kept in a query subfolder next to it,
                        // named after the audio with .txt. autosrtResult writes the recognition
                        // JSON there on success.
                        string queryPath = directoryPath + "\\" + "query";
                        if (!Directory.Exists(queryPath))
                        {
                            Directory.CreateDirectory(queryPath);
                        }
                        string queryNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                        string queryName = queryNameWithoutExtension + ".txt";
                        // The same string is used for the existence check here and for the write
                        // in autosrtResult, so both refer to the same file.
                        string queryfullPath = queryPath + "//" + queryName;
                        await Task.Delay(5000);
                        // An existing query file means an earlier run already fetched a successful
                        // result for this audio. The file is then skipped without a new request or
                        // note.
                        if (!File.Exists(queryfullPath))
                        {
                            // These four folders choose the model from the last underscore part of
                            // the file name. multilang_zh and multilang_subtitle go to
                            // autosrtRequest, which uses the multilingual model.
                            if (folderName == "multilang_txt" || folderName == "zh_subtitle" || folderName == "zh_translate" || folderName == "multitranslate")
                            {
                                // Example: talk_part1_zhy.wav splits into talk, part1 and zhy, and
                                // zhy selects 16k_zh_en. A name with any other last part, or with
                                // no underscore, matches none of the three; TaskId stays 0, which
                                // leads to note #2001.
                                string[] reqnames = Path.GetFileNameWithoutExtension(inputFileFullPath).Split('_');
                                string reqname1 = reqnames.Last();
                                if (reqname1 == "zh")
                                {
                                    // 16k_zh_large serves names ending in _zh, 16k_zh_en names
                                    // ending in _zhy, and 16k_multi_lang names ending in
                                    // _multilang.
                                    string EngineModelType = "16k_zh_large";
                                    TaskId = autosrtRequestWithModel(speechUrl, inputFileFullPath, EngineModelType);
                                }

                                else if (reqname1 == "zhy")
                                {
                                    string EngineModelType = "16k_zh_en";
                                    TaskId = autosrtRequestWithModel(speechUrl, inputFileFullPath, EngineModelType);
                                }

                                else if (reqname1 == "multilang")
                                {
                                    string EngineModelType = "16k_multi_lang";
                                    TaskId = autosrtRequestWithModel(speechUrl, inputFileFullPath, EngineModelType); //16k_multi_lang,16k_zh_large,16k_zh_en
                                }
                            }
                            else
                            {
                                // autosrtRequest also receives the folder name and returns 0
                                // without a request for folders other than multilang_zh and
                                // multilang_subtitle.
                                TaskId = autosrtRequest(speechUrl, folderName, inputFileFullPath);
                            }

                            // 0 is the failure value of every request method. Their catch blocks
                            // already wrote a note, so a failed request leaves two notes in the
                            // same _error file.
                            if (TaskId != 0)
                            {
                                // autosrtResult is async void and is not awaited. Control returns
                                // here once polling ends: at once after a failure or an error, or
                                // at the file write after success. The next file is then handled
                                // while saving and parsing continue.
                                autosrtResult(TaskId, queryfullPath, inputFileFullPath);
                            }
                            else
                            {
                                textBox1.Text += "TaskId=0，未完成转写" + Environment.NewLine;
                                string msg = "#2001：srt转写请求错误，尝试重新上传文件，或联系客服";
                                APIerrormessage(msg, inputFileFullPath);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the file stayed locked for all 300 attempts, disappeared,
                        // or is empty.
                        textBox1.Text += "文件读取错误";
                        string msg = "#2002：音频文件读取请求错误，请检查上传文件是否符合APP要求，尝试重新上传文件，或联系客服";
                        APIerrormessage(msg, inputFileFullPath);
                    }
                }
                // Waits 10 s after every entry, handled or not, before the next file in the batch;
                // the wait holds the thread it runs on.
                Thread.Sleep(10000);
            }

        }

        /// <summary>
        /// Submits one recognition task for speechUrl with the given engine model and returns the
        /// TaskId from the response, or 0 on any exception. The TaskId is read by serialising the
        /// response to JSON and taking Data.TaskId, so a response without Data throws and ends in
        /// the catch. ConvertNumMode is 0 here, while the fixed-model variants use 1.
        /// </summary>
        private UInt64 autosrtRequestWithModel(string speechUrl, string inputFileFullPath, string EngineModelType)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            UInt64 TaskId = 0;
            try
            {
                Credential cred = new Credential { SecretId = "YOUR_SECRET_ID", SecretKey = "YOUR_SECRET_KEY" };
                TencentCloud.Common.Profile.ClientProfile clientProfile = new TencentCloud.Common.Profile.ClientProfile();
                TencentCloud.Common.Profile.HttpProfile httpProfile = new TencentCloud.Common.Profile.HttpProfile();
                httpProfile.Endpoint = "asr.ap-beijing.tencentcloudapi.com";
                clientProfile.HttpProfile = httpProfile;
                // A new credential, profile and client are built on every call; nothing is kept
                // between requests.
                TencentCloud.Asr.V20190614.AsrClient client = new AsrClient(cred, "ap-guangzhou", clientProfile); //ap-beijing,ap-guangzhou
                TencentCloud.Asr.V20190614.Models.CreateRecTaskRequest req = new CreateRecTaskRequest();
                req.EngineModelType = EngineModelType; //16k_zh（默认）,16k_zh_large,16k_en,16k_multi_lang ,16k_zh_en
                req.ChannelNum = 1;
                req.ResTextFormat = 3; //识别结果文本编码方式  0： 识别结果文本（含分段时间戳和分词详情 1： 词级别粒度的结果（含分词和时间戳     2:  仅含分段时间戳             3: 仅含切割的文本 
                req.SourceType = 0;
                req.ConvertNumMode = 0; //是否进行阿拉伯数字智能转换,1: 不开启，0: 根据场景智能转换
                req.Url = speechUrl;
                req.SentenceMaxLength = 24;
                // CreateRecTaskSync blocks for the HTTP round trip. Only the task is created here;
                // the transcript is fetched later by autosrtResult using the TaskId.
                TencentCloud.Asr.V20190614.Models.CreateRecTaskResponse resp = client.CreateRecTaskSync(req);  // resp.Data.TaskId
                // The response is shown in the text box and then serialised a second time for
                // parsing.
                textBox1.Text += AbstractModel.ToJsonString(resp);
                textBox1.AppendText(Environment.NewLine);
                string json = AbstractModel.ToJsonString(resp);
                JObject jsonObject = JObject.Parse(json);
                string Data = jsonObject["Data"].ToString();
                JObject jsonData = JObject.Parse(Data);
                string TaskId1 = jsonData["TaskId"].ToString();
                // Convert.ToUInt64 throws on a negative or non-numeric value, and the catch turns
                // that into a 0 return.
                TaskId = Convert.ToUInt64(TaskId1);
                textBox1.Text += TaskId;
                textBox1.AppendText(Environment.NewLine);
                return TaskId;

            }
            catch (Exception ex)
            {
                // MessageBox.Show is modal: the note is written and 0 returned only after the
                // operator dismisses the box.
                MessageBox.Show("调用语音转写API错误:" + ex.Message);
                // Concatenating ex adds the exception's full ToString text, including its stack
                // trace, to the note in the client's _error file.
                string msg = "#2004：中文srt转写请求错误，请检查上传文件语种是否符合APP要求，尝试重新上传文件，或联系客服" + ex;
                APIerrormessage(msg, inputFileFullPath);
                return 0;
            }
        }


        /// <summary>
        /// Same submission as autosrtRequestWithModel, but with the multilingual model fixed and
        /// ConvertNumMode 1. On failure it writes note #2003 without the exception text.
        /// </summary>
        private UInt64 autosrtRequest_multilang(string speechUrl, string folderName, string inputFileFullPath)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            UInt64 TaskId = 0;
            try
            {
                Credential cred = new Credential { SecretId = "YOUR_SECRET_ID", SecretKey = "YOUR_SECRET_KEY" };
                TencentCloud.Common.Profile.ClientProfile clientProfile = new TencentCloud.Common.Profile.ClientProfile();
                TencentCloud.Common.Profile.HttpProfile httpProfile = new TencentCloud.Common.Profile.HttpProfile();
                httpProfile.Endpoint = "asr.ap-beijing.tencentcloudapi.com";
                clientProfile.HttpProfile = httpProfile;
                TencentCloud.Asr.V20190614.AsrClient client = new AsrClient(cred, "ap-guangzhou", clientProfile); //ap-beijing,ap-guangzhou
                TencentCloud.Asr.V20190614.Models.CreateRecTaskRequest req = new CreateRecTaskRequest();
                req.EngineModelType = "16k_multi_lang"; //16k_zh（默认）,16k_zh_large,16k_en,16k_multi_lang ,16k_zh_en
                req.ChannelNum = 1;
                req.ResTextFormat = 3; //识别结果文本编码方式  0： 识别结果文本（含分段时间戳和分词详情 1： 词级别粒度的结果（含分词和时间戳     2:  仅含分段时间戳             3: 仅含切割的文本 
                req.SourceType = 0;
                req.ConvertNumMode = 1; //是否进行阿拉伯数字智能转换,1: 不开启，0: 根据场景智能转换
                req.Url = speechUrl;
                req.SentenceMaxLength = 24;
                TencentCloud.Asr.V20190614.Models.CreateRecTaskResponse resp = client.CreateRecTaskSync(req);  // resp.Data.TaskId
                textBox1.Text += AbstractModel.ToJsonString(resp);
                textBox1.AppendText(Environment.NewLine);
                string json = AbstractModel.ToJsonString(resp);
                JObject jsonObject = JObject.Parse(json);
                string Data = jsonObject["Data"].ToString();
                JObject jsonData = JObject.Parse(Data);
                string TaskId1 = jsonData["TaskId"].ToString();
                TaskId = Convert.ToUInt64(TaskId1);
                textBox1.Text += TaskId;
                textBox1.AppendText(Environment.NewLine);
                return TaskId;

            }
            catch (Exception ex)
            {
                MessageBox.Show("调用语音转写API错误:" + ex.Message);
                string msg = "#2003：外语srt转写请求错误，请检查上传文件语种是否符合APP要求，尝试重新上传文件，或联系客服";
                APIerrormessage(msg, inputFileFullPath);
                return 0;
            }
        }

        /// <summary>
        /// Same submission with the Chinese-English model 16k_zh_en fixed and ConvertNumMode 1; a
        /// failure gives note #2003.
        /// </summary>
        private UInt64 autosrtRequest_zhy(string speechUrl, string folderName, string inputFileFullPath)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            UInt64 TaskId = 0;
            try
            {
                Credential cred = new Credential { SecretId = "YOUR_SECRET_ID", SecretKey = "YOUR_SECRET_KEY" };
                TencentCloud.Common.Profile.ClientProfile clientProfile = new TencentCloud.Common.Profile.ClientProfile();
                TencentCloud.Common.Profile.HttpProfile httpProfile = new TencentCloud.Common.Profile.HttpProfile();
                httpProfile.Endpoint = "asr.ap-beijing.tencentcloudapi.com";
                clientProfile.HttpProfile = httpProfile;
                TencentCloud.Asr.V20190614.AsrClient client = new AsrClient(cred, "ap-guangzhou", clientProfile); //ap-beijing,ap-guangzhou
                TencentCloud.Asr.V20190614.Models.CreateRecTaskRequest req = new CreateRecTaskRequest();
                req.EngineModelType = "16k_zh_en"; //16k_zh（默认）,16k_zh_large,16k_en,16k_multi_lang ,16k_zh_en
                req.ChannelNum = 1;
                req.ResTextFormat = 3; //识别结果文本编码方式  0： 识别结果文本（含分段时间戳和分词详情 1： 词级别粒度的结果（含分词和时间戳     2:  仅含分段时间戳             3: 仅含切割的文本 
                req.SourceType = 0;
                req.ConvertNumMode = 1; //是否进行阿拉伯数字智能转换,1: 不开启，0: 根据场景智能转换
                req.Url = speechUrl;
                req.SentenceMaxLength = 24;
                TencentCloud.Asr.V20190614.Models.CreateRecTaskResponse resp = client.CreateRecTaskSync(req);  // resp.Data.TaskId
                textBox1.Text += AbstractModel.ToJsonString(resp);
                textBox1.AppendText(Environment.NewLine);
                string json = AbstractModel.ToJsonString(resp);
                JObject jsonObject = JObject.Parse(json);
                string Data = jsonObject["Data"].ToString();
                JObject jsonData = JObject.Parse(Data);
                string TaskId1 = jsonData["TaskId"].ToString();
                TaskId = Convert.ToUInt64(TaskId1);
                textBox1.Text += TaskId;
                textBox1.AppendText(Environment.NewLine);
                return TaskId;

            }
            catch (Exception ex)
            {
                MessageBox.Show("调用语音转写API错误:" + ex.Message);
                string msg = "#2003：外语srt转写请求错误，请检查上传文件语种是否符合APP要求，尝试重新上传文件，或联系客服";
                APIerrormessage(msg, inputFileFullPath);
                return 0;
            }
        }
        /// <summary>
        /// Submits with the multilingual model only for multilang_zh and multilang_subtitle. For
        /// any other folderName it returns 0 without a request, which OnCreated reports as #2001.
        /// Otherwise it matches autosrtRequest_multilang, except that its #2003 note includes the
        /// exception text.
        /// </summary>
        private UInt64 autosrtRequest(string speechUrl, string folderName, string inputFileFullPath)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            UInt64 TaskId = 0;
            if (folderName == "multilang_zh" || folderName == "multilang_subtitle")
            {
                try
                {
                    Credential cred = new Credential { SecretId = "YOUR_SECRET_ID", SecretKey = "YOUR_SECRET_KEY" };
                    TencentCloud.Common.Profile.ClientProfile clientProfile = new TencentCloud.Common.Profile.ClientProfile();
                    TencentCloud.Common.Profile.HttpProfile httpProfile = new TencentCloud.Common.Profile.HttpProfile();
                    httpProfile.Endpoint = "asr.ap-beijing.tencentcloudapi.com";
                    clientProfile.HttpProfile = httpProfile;
                    TencentCloud.Asr.V20190614.AsrClient client = new AsrClient(cred, "ap-guangzhou", clientProfile); //ap-beijing,ap-guangzhou
                    TencentCloud.Asr.V20190614.Models.CreateRecTaskRequest req = new CreateRecTaskRequest();
                    req.EngineModelType = "16k_multi_lang"; //16k_zh（默认）,16k_zh_large,16k_en,16k_multi_lang ,16k_zh_en
                    req.ChannelNum = 1;
                    req.ResTextFormat = 3; //识别结果文本编码方式  0： 识别结果文本（含分段时间戳和分词详情 1： 词级别粒度的结果（含分词和时间戳     2:  仅含分段时间戳             3: 仅含切割的文本 
                    req.SourceType = 0;
                    req.ConvertNumMode = 1; //是否进行阿拉伯数字智能转换,1: 不开启，0: 根据场景智能转换
                    req.Url = speechUrl;
                    req.SentenceMaxLength = 24;
                    TencentCloud.Asr.V20190614.Models.CreateRecTaskResponse resp = client.CreateRecTaskSync(req);  // resp.Data.TaskId
                    textBox1.Text += AbstractModel.ToJsonString(resp);
                    textBox1.AppendText(Environment.NewLine);
                    string json = AbstractModel.ToJsonString(resp);
                    JObject jsonObject = JObject.Parse(json);
                    string Data = jsonObject["Data"].ToString();
                    JObject jsonData = JObject.Parse(Data);
                    string TaskId1 = jsonData["TaskId"].ToString();
                    TaskId = Convert.ToUInt64(TaskId1);
                    textBox1.Text += TaskId;
                    textBox1.AppendText(Environment.NewLine);
                    return TaskId;

                }
                catch (Exception ex)
                {
                    MessageBox.Show("调用语音转写API错误:" + ex.Message);
                    string msg = "#2003：外语srt转写请求错误，请检查上传文件语种是否符合APP要求，尝试重新上传文件，或联系客服" + ex;
                    APIerrormessage(msg, inputFileFullPath);
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Polls the task status until it is success or failed. On success it saves the status JSON
        /// to queryfullPath and parses it into output files. On failed it resubmits the file
        /// through OnCreated, up to three recognition tasks in all, counted in failedFilelist. The
        /// polling loop has no await, so it runs to its end on the calling thread before the method
        /// first yields, at the file write.
        /// </summary>
        private async void autosrtResult(UInt64 TaskId, string queryfullPath, string inputFileFullPath)
        {

            // Both start empty. After the loop, json holds the last status response and StatusStr
            // holds its status.
            string StatusStr = "";
            string json = "";

            // Loop flag, cleared on success, on failed and on any exception; any other status
            // leaves it set, and the status is queried again.
            bool req = true;

            string clientName = inputFileFullPath.Split('\\')[4];
            // Any status other than success or failed keeps the loop going. It ends only on those
            // two or on an exception, which writes note #2006.
            do
            {
                try
                {
                    Credential cred = new Credential { SecretId = "YOUR_SECRET_ID", SecretKey = "YOUR_SECRET_KEY" };
                    TencentCloud.Common.Profile.ClientProfile clientProfile = new TencentCloud.Common.Profile.ClientProfile();
                    TencentCloud.Common.Profile.HttpProfile httpProfile = new TencentCloud.Common.Profile.HttpProfile();
                    httpProfile.Endpoint = "asr.ap-beijing.tencentcloudapi.com";
                    clientProfile.HttpProfile = httpProfile;
                    TencentCloud.Asr.V20190614.AsrClient client = new AsrClient(cred, "ap-guangzhou", clientProfile);
                    TencentCloud.Asr.V20190614.Models.DescribeTaskStatusRequest reqtx = new DescribeTaskStatusRequest();
                    reqtx.TaskId = TaskId;
                    // DescribeTaskStatusSync blocks for the HTTP round trip. The text kept in json
                    // is what gets written to disk after the loop, so it is the response that
                    // reported success.
                    TencentCloud.Asr.V20190614.Models.DescribeTaskStatusResponse resp = client.DescribeTaskStatusSync(reqtx);
                    json = AbstractModel.ToJsonString(resp);
                    JObject jsonObject = JObject.Parse(json);
                    string Data = jsonObject["Data"].ToString();
                    JObject jsonData = JObject.Parse(Data);
                    // Data.StatusStr holds the task state as text; only the exact lowercase
                    // strings success and failed end the loop.
                    StatusStr = jsonData["StatusStr"].ToString();
                    if (StatusStr == "success")
                    {
                        req = false;
                        textBox1.Text += StatusStr;
                        textBox1.AppendText(Environment.NewLine);
                    }
                    else if (StatusStr == "failed")
                    {
                        // A one-element batch, so the file can be resubmitted through OnCreated
                        // like a fresh upload. Its query file does not exist after a failure, so
                        // OnCreated makes a new request.
                        string[] fileList = { inputFileFullPath };
                        bool isexist = false;
                        textBox1.Text += StatusStr;
                        textBox1.AppendText(Environment.NewLine);
                        string newPath = inputFileFullPath;

                        // Retry example: the first failed status adds (path, 1) and resubmits. The
                        // second finds the entry, raises it to 2 and resubmits. The third raises
                        // it to 3, removes the entry and writes #2005. One upload therefore gets
                        // at most three recognition tasks.
                        if (failedFilelist.Count > 0)
                        {

                            foreach (var item in failedFilelist)
                            {
                                if (newPath == item.Item1)
                                {
                                    isexist = true;
                                    string newData = item.Item1;
                                    int newSentTimes = item.Item2 + 1;

                                    int rowIndex = failedFilelist.FindIndex(x => x.Item1.Contains(newData));
                                    // The foreach variable is a copy of the tuple, so the raised
                                    // count has to be written back into the list slot. The break
                                    // at the end leaves the foreach as soon as the entry is
                                    // updated or removed, so the enumerator never moves on over a
                                    // modified list.
                                    failedFilelist[rowIndex] = (newData, newSentTimes);
                                    if (newSentTimes < 3)
                                    {
                                        // OnCreated is async void and not awaited. It runs up to
                                        // its first await, the lock probe delay, and then returns
                                        // here.
                                        OnCreated(fileList);
                                    }
                                    else
                                    {
                                        failedFilelist.RemoveAt(rowIndex);
                                        string msg = "#2005：srt转写结果查询错误，请检查上传文件，或联系客服";
                                        APIerrormessage(msg, inputFileFullPath);
                                    }
                                    break;
                                }
                            }
                        }
                        // No earlier failure is recorded for this path, so its count starts at 1
                        // and the file is resubmitted.
                        if (!isexist)
                        {
                            failedFilelist.Add((inputFileFullPath, 1));
                            OnCreated(fileList);
                        }
                        // Polling for this TaskId ends here; the retry, if any, is a separate
                        // OnCreated run with its own TaskId.
                        req = false;
                    }
                }
                catch (Exception ex)
                {
                    // A network error, a response without Data, or a missing StatusStr all end
                    // polling here with note #2006 and no retry.
                    textBox1.Text += "返回结果错误:" + ex.Message;
                    textBox1.AppendText(Environment.NewLine);
                    string msg = "#2006：srt转写结果查询错误，请尝试重新上传文件，或联系客服" + ex;
                    APIerrormessage(msg, inputFileFullPath);
                    req = false;
                }
            } while (req);
            // StatusStr is success only if the loop ended on that status; after failed or an
            // exception nothing more happens here.
            if (StatusStr == "success")
            {
                textBox1.Text += queryfullPath + Environment.NewLine;
                // The write runs on a pool thread, and the method yields until it finishes, so the
                // read below sees the whole file.
                await Task.Run(() => System.IO.File.WriteAllText(queryfullPath, json));
                // The JSON is read back from disk rather than reusing json, so the parse works on
                // exactly what is stored in the query file.
                string query = File.ReadAllText(queryfullPath);
                try
                {
                    // Exceptions thrown by srtParse itself, such as JSON errors in the subtitle
                    // branches, are caught here as #2007. The async void writers it starts handle
                    // their own errors.
                    await srtParse(query, inputFileFullPath);
                }
                catch (Exception ex)
                {
                    string msg = "#2007：srt转写结果查询错误，请尝试重新上传文件，或联系客服" + ex;
                    APIerrormessage(msg, inputFileFullPath);
                }

            }
        }

        /// <summary>
        /// Turns the saved status JSON into output files chosen by the app folder. multilang_txt
        /// and multitranslate get a plain transcript through Txtwriter. zh_subtitle and
        /// zh_translate get a transcript plus two .srt files, built here with short segments
        /// merged. multilang_subtitle and multilang_zh get word-split .srt files through
        /// SplitSrtwriter and SplitSrtwriterWithCost. For each upload, one writer also bills the
        /// client through Cost and Account.
        /// </summary>
        private async Task srtParse(string query, string inputFileFullPath)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            textBox1.Text += inputFileFullPath + Environment.NewLine;
            string folderName = inputFileFullPath.Split('\\')[2];
            textBox1.Text += "folderName:" + folderName + Environment.NewLine;

            string inwithoutex = Path.GetFileNameWithoutExtension(inputFileFullPath);

            bool istxt = false;
            // Only these two folders produce a text transcript instead of subtitles; every other
            // folder falls to the subtitle branch below.
            if (folderName == "multilang_txt" || folderName == "multitranslate")
            {
                istxt = true;
            }
            else
            {
                istxt = false;
            }
            // The drive part gets its backslash back because Path.Combine of C: and ftp gives the
            // drive-relative C:ftp. For C:\ftp\zh_subtitle\transfiles\client1\a_zh.wav the base
            // path becomes C:\ftp\zh_subtitle.
            string srtsubPath0 = inputFileFullPath.Split('\\')[0] + "\\";
            string srtsubPath1 = Path.Combine(srtsubPath0, inputFileFullPath.Split('\\')[1]);
            string srtsubPath2 = Path.Combine(srtsubPath1, inputFileFullPath.Split('\\')[2]);
            // The output folders are siblings of transfiles under the app folder (srt, srtwithpunc
            // and txt), each with a per-client subfolder taken from path part 4. For the example
            // upload this gives C:\ftp\zh_subtitle\srt\client1\a_zh.srt and
            // C:\ftp\zh_subtitle\srtwithpunc\client1\a_zh_punc.srt.
            string srtwithpuncPath = Path.Combine(srtsubPath2, "srtwithpunc");
            string returnsrtPath = Path.Combine(srtsubPath2, "returnsrt");
            string srtsubPath = Path.Combine(srtsubPath2, "srt");
            string txtsubPath = Path.Combine(srtsubPath2, "txt");
            string srtFolder = Path.Combine(srtsubPath, inputFileFullPath.Split('\\')[4]);
            string srtwithpuncFolder1 = Path.Combine(srtwithpuncPath, inputFileFullPath.Split('\\')[4]);
            string returnsrtFolder = Path.Combine(returnsrtPath, inputFileFullPath.Split('\\')[4]);
            // Unlike srtwithpuncFolder1, this keeps the upload's full folder path and only swaps
            // transfiles for srtwithpunc, so subfolders below the client folder are kept. Every
            // occurrence of transfiles in the path is swapped.
            string srtwithpuncFolder2 = Path.GetDirectoryName(inputFileFullPath).Replace("transfiles", "srtwithpunc");
            string txtFolder = Path.Combine(txtsubPath, inputFileFullPath.Split('\\')[4]);
            // The srt and txt folders are created for every folder type before any branch runs,
            // even when that branch writes only one of them.
            if (!Directory.Exists(srtFolder))
            {
                Directory.CreateDirectory(srtFolder);
            }
            if (!Directory.Exists(txtFolder))
            {
                Directory.CreateDirectory(txtFolder);
            }
            var inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            // Output names keep the audio's base name: a_zh.wav becomes a_zh.srt, a_zh_punc.srt
            // and a_zh.txt.
            var srtFullpath = srtFolder + "\\" + Path.GetFileNameWithoutExtension(inputFileFullPath) + ".srt";
            var srtwithpuncFullpath1 = srtwithpuncFolder1 + "\\" + (Path.GetFileNameWithoutExtension(inputFileFullPath) + "_punc.srt");
            var srtwithpuncFullpath2 = srtwithpuncFolder2 + "\\" + (Path.GetFileNameWithoutExtension(inputFileFullPath) + ".srt");
            string returnsrtFullPath = returnsrtFolder + "\\" + (Path.GetFileNameWithoutExtension(inputFileFullPath) + "_punc.srt");
            var txtFullpath = txtFolder + "\\" + Path.GetFileNameWithoutExtension(inputFileFullPath) + ".txt";
            // Set only for multitranslate; Txtwriter copies the transcript there when the path is
            // non-empty.
            string transtxtFullPath = "";
            // Duration in milliseconds used for billing. It is the EndMs of the last recognised
            // segment, not the length of the audio file.
            int durationTime = 0;
            if (istxt)
            {
                string txtFilenamewithoutextension = inwithoutex;

                if (folderName == "multitranslate")
                {
                    // multitranslate also gets a copy of the transcript in a transtxt folder
                    // beside transfiles, for example ...\multitranslate\transtxt\client1\a.txt.
                    string transtxtFolder = Path.GetDirectoryName(inputFileFullPath).Replace("transfiles", "transtxt");
                    textBox1.Text += "transtxtFolder:" + transtxtFolder + Environment.NewLine;
                    if (!Directory.Exists(transtxtFolder))
                    {
                        Directory.CreateDirectory(transtxtFolder);
                    }
                    transtxtFullPath = transtxtFolder + "\\" + inwithoutex + ".txt";
                }
                try
                {


                    // As read here, Data.Result is the whole transcript text and Data.ResultDetail
                    // is an array of segments with StartMs, EndMs, FinalSentence, Words and
                    // WordsNum. This branch needs only Result and the last segment's EndMs.
                    JObject jsonqObj = JObject.Parse(query);
                    string Data = jsonqObj["Data"].ToString();
                    JObject jsonData = JObject.Parse(Data);
                    string Result = jsonData["Result"].ToString();
                    string ResultDetail = jsonData["ResultDetail"].ToString();
                    JArray jArrayResultDetail = (JArray)JsonConvert.DeserializeObject(ResultDetail);
                    // The last element's EndMs becomes the billed duration. An empty ResultDetail
                    // gives index -1 and throws into the #2016 catch.
                    int sc = jArrayResultDetail.Count - 1;
                    string lastdetailed_result = jArrayResultDetail[sc].ToString();
                    JObject j = JObject.Parse(lastdetailed_result);
                    // EndMs is parsed with int.Parse, so it must fit in an int; in milliseconds
                    // that allows about 24 days.
                    string end_time = j["EndMs"].ToString();
                    int end_ms = int.Parse(end_time);
                    durationTime = end_ms;
                    // Txtwriter is async void and not awaited. It writes and bills without
                    // yielding, because Cost and Account return tasks that are already complete.
                    Txtwriter(txtFullpath, transtxtFullPath, Result, inputFileFullPath, durationTime, clientName);
                }
                catch (Exception ex)
                {
                    string msg = "#2016：srt转写结果查询错误，请尝试重新上传文件，或联系客服" + ex;
                    APIerrormessage(msg, inputFileFullPath);
                }
            }
            else
            {
                // There is no try here: malformed JSON or a missing field throws out of srtParse
                // to the #2007 catch in autosrtResult, and no file in this branch is written.
                JObject jsonqObj = JObject.Parse(query);
                string Data = jsonqObj["Data"].ToString();
                JObject jsonData = JObject.Parse(Data);
                string Result = jsonData["Result"].ToString();
                // The raw transcript is written as one block to the txt folder, for both
                // zh_subtitle and zh_translate, before any .srt is attempted.
                File.WriteAllText(txtFullpath, Result);
                string ResultDetail = jsonData["ResultDetail"].ToString();
                JArray jArrayResultDetail = (JArray)JsonConvert.DeserializeObject(ResultDetail);
                if (folderName == "zh_subtitle")
                {
                    // zh_subtitle writes two files from the same segments with the same merge
                    // rules. The first is an .srt with punctuation turned into spaces, which is
                    // also billed; the second is a _punc.srt that keeps the punctuation.
                    if (!Directory.Exists(srtwithpuncFolder1))
                    {
                        Directory.CreateDirectory(srtwithpuncFolder1);
                    }

                    try
                    {
                        // Cue number written into the .srt. It counts only cues actually written,
                        // so skipped empty cues leave no gaps in the numbering.
                        int ksrt = 0;

                        // StreamWriter with only a path overwrites any earlier file of that name
                        // and writes UTF-8.
                        using (StreamWriter writer = new StreamWriter(srtFullpath))
                        {
                            for (int i = 0; i < jArrayResultDetail.Count; i++)
                            {
                                // k marks the last segment consumed by this cue. Each merge raises
                                // it, and i jumps to it after the merge tests, so merged segments
                                // are not written again.
                                int k = i;
                                string detailed_result = jArrayResultDetail[i].ToString();
                                JObject j = JObject.Parse(detailed_result);
                                string FinalSentence = j["FinalSentence"].ToString();

                                string NewSentence = FinalSentence;

                                string begin_time1 = j["StartMs"].ToString();
                                //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string Words = j["Words"].ToString();
                                JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                                // Words must hold at least one element. An empty word list throws
                                // here, and the catch abandons this whole file and its billing.
                                string Word0 = jArrayWords[0].ToString();
                                JObject jsonWord0 = JObject.Parse(Word0);
                                string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                                int begin_ms1 = int.Parse(begin_time1);
                                int begin_ms = begin_ms1;
                                int OffsetStartTime = int.Parse(OffsetStartMs);
                                // Start adjustment example: StartMs 5000 with a first-word
                                // OffsetStartMs of 400 gives 5000 + 400 - 20 = 5380; an offset of
                                // 30 or less keeps 5000.
                                if (OffsetStartTime > 30)
                                {
                                    begin_ms = begin_ms1 + OffsetStartTime - 20;
                                }
                                else
                                {
                                    begin_ms = begin_ms1;
                                }
                                string begin_formattime = FormatTime(begin_ms);
                                //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string end_time = j["EndMs"].ToString();
                                int end_ms = int.Parse(end_time);
                                string detailed_result_1 = "";
                                // Lookahead over the next two segments. Merging is tried only when
                                // both exist, so the last two segments of the file are never
                                // joined with later ones.
                                if (i < jArrayResultDetail.Count - 1)
                                {
                                    detailed_result_1 = jArrayResultDetail[i + 1].ToString();

                                }
                                string detailed_result_2 = "";
                                if (i < jArrayResultDetail.Count - 2)
                                {
                                    detailed_result_2 = jArrayResultDetail[i + 2].ToString();

                                }
                                if (detailed_result_1 != "" && detailed_result_2 != "")
                                {
                                    JObject j1 = JObject.Parse(detailed_result_1);
                                    string FinalSentence_1 = j1["FinalSentence"].ToString();

                                    string begin_time1_1 = j1["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_1 = j1["Words"].ToString();
                                    JArray jArrayWords_1 = (JArray)JsonConvert.DeserializeObject(Words_1);
                                    string Word_10 = jArrayWords_1[0].ToString();
                                    JObject jsonWord_10 = JObject.Parse(Word_10);
                                    string OffsetStartMs_1 = jsonWord_10["OffsetStartMs"].ToString();
                                    int begin_ms1_1 = int.Parse(begin_time1_1);
                                    int OffsetStartTime_1 = int.Parse(OffsetStartMs_1);
                                    // The next segment's start here uses its full word offset,
                                    // without the 20 ms pull-back, and serves only to measure the
                                    // gap.
                                    int begin_ms_1 = begin_ms1_1 + OffsetStartTime_1;
                                    string begin_formattime_1 = FormatTime(begin_ms_1);
                                    //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string end_time_1 = j1["EndMs"].ToString();
                                    int end_ms_1 = int.Parse(end_time_1);

                                    JObject j2 = JObject.Parse(detailed_result_2);
                                    string FinalSentence_2 = j2["FinalSentence"].ToString();

                                    string begin_time1_2 = j2["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_2 = j2["Words"].ToString();
                                    JArray jArrayWords_2 = (JArray)JsonConvert.DeserializeObject(Words_2);
                                    string Word_20 = jArrayWords_2[0].ToString();
                                    JObject jsonWord_20 = JObject.Parse(Word_20);
                                    string OffsetStartMs_2 = jsonWord_20["OffsetStartMs"].ToString();
                                    int begin_ms1_2 = int.Parse(begin_time1_2);
                                    int OffsetStartTime_2 = int.Parse(OffsetStartMs_2);
                                    int begin_ms_2 = begin_ms1_2 + OffsetStartTime_2;
                                    string end_time_2 = j2["EndMs"].ToString();
                                    int end_ms_2 = int.Parse(end_time_2);
                                    // Two merge rules that cannot both apply: this one needs the
                                    // third segment longer than 5 characters, the other needs it
                                    // shorter than 6. Rule one joins two segments when both are
                                    // under 8 characters and the gap is under 500 ms. Example: 你好
                                    // ends at 3000, 我是 begins at 3200, the third has 7 characters;
                                    // the cue 你好我是 ends at the second segment's end.
                                    if (FinalSentence_2.Length > 5)
                                    {
                                        if (begin_ms_1 - end_ms < 500)
                                        {
                                            if (FinalSentence.Length < 8 && FinalSentence_1.Length < 8)
                                            {
                                                NewSentence = FinalSentence + FinalSentence_1;
                                                k++;
                                                end_ms = end_ms_1;
                                            }
                                        }
                                    }
                                    // Rule two requires all three segments to be short (under 8, 6
                                    // and 6 characters). A first gap under 500 ms joins two of
                                    // them. If the gap from the second's end to the third's start
                                    // is also under 500 ms, all three join and the cue ends at the
                                    // third's end.
                                    if ((FinalSentence.Length < 8) && (FinalSentence_1.Length < 6) && (FinalSentence_2.Length < 6))
                                    {
                                        if (begin_ms_1 - end_ms < 500)
                                        {
                                            NewSentence = FinalSentence + FinalSentence_1;
                                            k++;
                                            end_ms = end_ms_1;
                                            if (begin_ms_2 - end_ms_1 < 500)
                                            {

                                                NewSentence = FinalSentence + FinalSentence_1 + FinalSentence_2;
                                                end_ms = end_ms_2;
                                                k++;
                                            }
                                        }
                                    }
                                }

                                // Skips the segments merged into this cue, and the for loop's i++
                                // then moves to the next unused one. Example: a three-way merge at
                                // i = 4 leaves k = 6, so the next cue starts at segment 7.
                                i = k;
                                string end_formattime = FormatTime(end_ms);
                                //开始替换正则匹配的字符
                                string replaced_res = NewSentence;

                                // \p{P} matches any Unicode punctuation, so full-width Chinese
                                // marks are caught too. Example: 你好，世界。 becomes 你好  世界 followed by
                                // two spaces, and after trimming 你好  世界.
                                var pattern = @"[\p{P}]";
                                var hasPunctuation = Regex.IsMatch(NewSentence, pattern);

                                if (hasPunctuation)
                                {
                                    replaced_res = Regex.Replace(NewSentence, pattern, "  ");
                                }

                                var hasTrailingSpaces = replaced_res.EndsWith("  ");

                                if (hasTrailingSpaces)
                                {
                                    // TrimEnd removes all trailing whitespace, not just the two
                                    // spaces tested for.
                                    replaced_res = replaced_res.TrimEnd();
                                }
                                //结束替换正则匹配的字符
                                if (!string.IsNullOrWhiteSpace(replaced_res))
                                {
                                    // A cue whose text is empty or only spaces, such as one made
                                    // only of punctuation, is dropped and takes no number.
                                    ksrt++;
                                    writer.WriteLine(ksrt);
                                    // Each cue is four lines: number, time range with the SRT
                                    // arrow, text, and a blank line.
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(replaced_res);
                                    writer.WriteLine();
                                }
                                // The billed duration is the end of whichever cue covers the final
                                // segment, whether merged or not.
                                if (i == jArrayResultDetail.Count - 1)
                                {
                                    durationTime = end_ms;
                                }
                            }
                            string durString = durationTime.ToString();

                            // Appending .00 and parsing with the invariant culture gives the same
                            // whole number as a double. It is then turned back into text in the
                            // current culture, and Cost parses that text again.
                            double durationDb = double.Parse(durString + ".00", System.Globalization.CultureInfo.InvariantCulture);
                            string durationstr = durationDb.ToString();
                            DateTime today = DateTime.Today;
                            // yyyyMMdd names the daily billing error logs; the list files use the
                            // dashed date form instead.
                            string dateString = today.ToString("yyyyMMdd");

                            // Cost inserts a user_cost row and returns the charge, or -1 when the
                            // client is unknown or the insert fails. It has no awaits, so this
                            // await continues without yielding.
                            double consumption = await Cost(inputFileFullPath, durationstr, connStr);
                            // Billing failures are logged under FtpFolder\dblog in one file per
                            // day, such as user_costerrorlog_ plus the yyyyMMdd date.
                            string dblogPath = ConfigurationManager.AppSettings["FtpFolder"] + "\\dblog";
                            if (!Directory.Exists(dblogPath))
                            {
                                Directory.CreateDirectory(dblogPath);
                            }
                            // A charge of 0, for example from a very short file, still counts as
                            // success and goes on to Account.
                            if (consumption >= 0)
                            {
                                // Account appends a new balance row. It returns -1 when the
                                // client, or the client's last account row, is missing, or when
                                // the insert fails; that case is logged as client/charge/time.
                                double accountreturn = await Account(consumption, inputFileFullPath, connStr);
                                if (accountreturn < 0)
                                {
                                    string accounterrorlogFilename = "user_accounterrorlog_" + dateString + ".txt";
                                    string accounterrorlogFileFullpath = Path.Combine(dblogPath, accounterrorlogFilename);
                                    DateTime currentTime = DateTime.Now;
                                    // The log time uses DateTime.ToString in the current culture,
                                    // so its format follows the machine's settings.
                                    string dataTime = currentTime.ToString();
                                    string accountData = clientName + "/" + consumption + "/" + dataTime;
                                    File.AppendAllText(accounterrorlogFileFullpath, accountData + Environment.NewLine);
                                }
                            }
                            else
                            {
                                string costerrorlogFilename = "user_costerrorlog_" + dateString + ".txt";
                                string costerrorlogFileFullpath = Path.Combine(dblogPath, costerrorlogFilename);
                                // The logged price 20 is the same per-hour rate Cost uses, written
                                // as text into the line client/file/duration/price/app/time.
                                string pricestring = "20";
                                DateTime currentTime = DateTime.Now;
                                string dataTime = currentTime.ToString();

                                string APPname = folderName;
                                string costData = clientName + "/" + inputFileName + "/" + durationstr + "/" + pricestring + "/" + APPname + "/" + dataTime;
                                File.AppendAllText(costerrorlogFileFullpath, costData + Environment.NewLine);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers the .srt writing and the billing. An exception before Cost means
                        // this upload is not billed; note #2008 is appended and the _punc.srt is
                        // still attempted.
                        string msg = "#2008：中文字幕srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }
                    try
                    {
                        // Second pass over the same segments, with the same merge rules and start
                        // adjustment. The text is written as recognised, punctuation kept, and no
                        // duration or billing is computed.
                        using (StreamWriter writer = new StreamWriter(srtwithpuncFullpath1))
                        {
                            int ksrt = 0;
                            for (int i = 0; i < jArrayResultDetail.Count; i++)
                            {
                                int k = i;
                                string detailed_result = jArrayResultDetail[i].ToString();
                                JObject j = JObject.Parse(detailed_result);
                                string FinalSentence = j["FinalSentence"].ToString();

                                string NewSentence = FinalSentence;

                                string begin_time1 = j["StartMs"].ToString();
                                //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string Words = j["Words"].ToString();
                                JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                                string Word0 = jArrayWords[0].ToString();
                                JObject jsonWord0 = JObject.Parse(Word0);
                                string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                                int begin_ms1 = int.Parse(begin_time1);
                                int begin_ms = begin_ms1;
                                int OffsetStartTime = int.Parse(OffsetStartMs);
                                if (OffsetStartTime > 30)
                                {
                                    begin_ms = begin_ms1 + OffsetStartTime - 20;
                                }
                                else
                                {
                                    begin_ms = begin_ms1;
                                }
                                string begin_formattime = FormatTime(begin_ms);
                                //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string end_time = j["EndMs"].ToString();
                                int end_ms = int.Parse(end_time);
                                string detailed_result_1 = "";
                                if (i < jArrayResultDetail.Count - 1)
                                {
                                    detailed_result_1 = jArrayResultDetail[i + 1].ToString();

                                }
                                string detailed_result_2 = "";
                                if (i < jArrayResultDetail.Count - 2)
                                {
                                    detailed_result_2 = jArrayResultDetail[i + 2].ToString();

                                }
                                if (detailed_result_1 != "" && detailed_result_2 != "")
                                {
                                    JObject j1 = JObject.Parse(detailed_result_1);
                                    string FinalSentence_1 = j1["FinalSentence"].ToString();

                                    string begin_time1_1 = j1["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_1 = j1["Words"].ToString();
                                    JArray jArrayWords_1 = (JArray)JsonConvert.DeserializeObject(Words_1);
                                    string Word_10 = jArrayWords_1[0].ToString();
                                    JObject jsonWord_10 = JObject.Parse(Word_10);
                                    string OffsetStartMs_1 = jsonWord_10["OffsetStartMs"].ToString();
                                    int begin_ms1_1 = int.Parse(begin_time1_1);
                                    int OffsetStartTime_1 = int.Parse(OffsetStartMs_1);
                                    int begin_ms_1 = begin_ms1_1 + OffsetStartTime_1;
                                    string begin_formattime_1 = FormatTime(begin_ms_1);
                                    //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string end_time_1 = j1["EndMs"].ToString();
                                    int end_ms_1 = int.Parse(end_time_1);

                                    JObject j2 = JObject.Parse(detailed_result_2);
                                    string FinalSentence_2 = j2["FinalSentence"].ToString();

                                    string begin_time1_2 = j2["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_2 = j2["Words"].ToString();
                                    JArray jArrayWords_2 = (JArray)JsonConvert.DeserializeObject(Words_2);
                                    string Word_20 = jArrayWords_2[0].ToString();
                                    JObject jsonWord_20 = JObject.Parse(Word_20);
                                    string OffsetStartMs_2 = jsonWord_20["OffsetStartMs"].ToString();
                                    int begin_ms1_2 = int.Parse(begin_time1_2);
                                    int OffsetStartTime_2 = int.Parse(OffsetStartMs_2);
                                    int begin_ms_2 = begin_ms1_2 + OffsetStartTime_2;
                                    string end_time_2 = j2["EndMs"].ToString();
                                    int end_ms_2 = int.Parse(end_time_2);
                                    if (FinalSentence_2.Length > 5)
                                    {
                                        if (begin_ms_1 - end_ms < 500)
                                        {


                                            if (FinalSentence.Length < 8 && FinalSentence_1.Length < 8)
                                            {
                                                NewSentence = FinalSentence + FinalSentence_1;
                                                k++;

                                                end_ms = end_ms_1;
                                            }
                                        }
                                    }
                                    if ((FinalSentence.Length < 8) && (FinalSentence_1.Length < 6) && (FinalSentence_2.Length < 6))
                                    {
                                        if (begin_ms_1 - end_ms < 500)
                                        {

                                            NewSentence = FinalSentence + FinalSentence_1;
                                            k++;
                                            end_ms = end_ms_1;


                                            if (begin_ms_2 - end_ms_1 < 500)
                                            {

                                                NewSentence = FinalSentence + FinalSentence_1 + FinalSentence_2;
                                                end_ms = end_ms_2;
                                                k++;
                                            }
                                        }
                                    }
                                }

                                i = k;
                                string end_formattime = FormatTime(end_ms);
                                // Unlike the first pass, no punctuation is stripped, so a cue made
                                // only of punctuation is still written here.
                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    ksrt++;
                                    writer.WriteLine(ksrt);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string msg = "#2009:中文字幕带标点srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }


                }
                else if (folderName == "zh_translate")
                {
                    // zh_translate merges more readily than zh_subtitle: segments under 4
                    // characters, gaps under 1000 ms. Its .srt drops punctuation, and the
                    // punctuated copy goes to srtwithpuncFolder2 and carries the billing.
                    srtFullpath = srtFolder + "\\" + Path.GetFileNameWithoutExtension(inputFileFullPath) + ".srt";
                    //写入每句分行srt文件
                    if (!Directory.Exists(srtwithpuncFolder2))
                    {
                        Directory.CreateDirectory(srtwithpuncFolder2);
                    }
                    try
                    {
                        int ksrt = 0;
                        using (StreamWriter writer = new StreamWriter(srtFullpath))
                        {
                            for (int i = 0; i < jArrayResultDetail.Count; i++)
                            {
                                int k = i;
                                string detailed_result = jArrayResultDetail[i].ToString();
                                JObject j = JObject.Parse(detailed_result);
                                string FinalSentence = j["FinalSentence"].ToString();

                                string NewSentence = FinalSentence;

                                string begin_time1 = j["StartMs"].ToString();
                                //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string Words = j["Words"].ToString();
                                JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                                string Word0 = jArrayWords[0].ToString();
                                JObject jsonWord0 = JObject.Parse(Word0);
                                string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                                int begin_ms1 = int.Parse(begin_time1);
                                int begin_ms = begin_ms1;
                                int OffsetStartTime = int.Parse(OffsetStartMs);
                                if (OffsetStartTime > 30)
                                {
                                    begin_ms = begin_ms1 + OffsetStartTime - 20;
                                }
                                else
                                {
                                    begin_ms = begin_ms1;
                                }
                                string begin_formattime = FormatTime(begin_ms);
                                //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string end_time = j["EndMs"].ToString();
                                int end_ms = int.Parse(end_time);
                                string detailed_result_1 = "";
                                if (i < jArrayResultDetail.Count - 1)
                                {
                                    detailed_result_1 = jArrayResultDetail[i + 1].ToString();

                                }
                                string detailed_result_2 = "";
                                if (i < jArrayResultDetail.Count - 2)
                                {
                                    detailed_result_2 = jArrayResultDetail[i + 2].ToString();

                                }
                                if (detailed_result_1 != "" && detailed_result_2 != "")
                                {
                                    JObject j1 = JObject.Parse(detailed_result_1);
                                    string FinalSentence_1 = j1["FinalSentence"].ToString();

                                    string begin_time1_1 = j1["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_1 = j1["Words"].ToString();
                                    JArray jArrayWords_1 = (JArray)JsonConvert.DeserializeObject(Words_1);
                                    string Word_10 = jArrayWords_1[0].ToString();
                                    JObject jsonWord_10 = JObject.Parse(Word_10);
                                    string OffsetStartMs_1 = jsonWord_10["OffsetStartMs"].ToString();
                                    int begin_ms1_1 = int.Parse(begin_time1_1);
                                    int OffsetStartTime_1 = int.Parse(OffsetStartMs_1);
                                    int begin_ms_1 = begin_ms1_1 + OffsetStartTime_1;
                                    string begin_formattime_1 = FormatTime(begin_ms_1);
                                    //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string end_time_1 = j1["EndMs"].ToString();
                                    int end_ms_1 = int.Parse(end_time_1);

                                    JObject j2 = JObject.Parse(detailed_result_2);
                                    string FinalSentence_2 = j2["FinalSentence"].ToString();

                                    string begin_time1_2 = j2["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_2 = j2["Words"].ToString();
                                    JArray jArrayWords_2 = (JArray)JsonConvert.DeserializeObject(Words_2);
                                    string Word_20 = jArrayWords_2[0].ToString();
                                    JObject jsonWord_20 = JObject.Parse(Word_20);
                                    string OffsetStartMs_2 = jsonWord_20["OffsetStartMs"].ToString();
                                    int begin_ms1_2 = int.Parse(begin_time1_2);
                                    int OffsetStartTime_2 = int.Parse(OffsetStartMs_2);
                                    int begin_ms_2 = begin_ms1_2 + OffsetStartTime_2;
                                    string end_time_2 = j2["EndMs"].ToString();
                                    int end_ms_2 = int.Parse(end_time_2);
                                    // Rule one here needs the third segment over 3 characters, a
                                    // gap under 1000 ms, and the current and next segments both
                                    // under 4 characters. Example: 好 and 的, one character each,
                                    // with a 600 ms gap and a 5-character third segment, join into
                                    // 好的.
                                    if (FinalSentence_2.Length > 3)
                                    {
                                        if (begin_ms_1 - end_ms < 1000)
                                        {
                                            if (FinalSentence.Length < 4 && FinalSentence_1.Length < 4)
                                            {
                                                NewSentence = FinalSentence + FinalSentence_1;
                                                k++;
                                                end_ms = end_ms_1;
                                            }
                                        }
                                    }
                                    // Rule two needs all three segments under 4 characters. A gap
                                    // under 1000 ms joins two; a second gap under 1000 ms joins
                                    // all three.
                                    if ((FinalSentence.Length < 4) && (FinalSentence_1.Length < 4) && (FinalSentence_2.Length < 4))
                                    {
                                        if (begin_ms_1 - end_ms < 1000)
                                        {

                                            NewSentence = FinalSentence + FinalSentence_1;
                                            k++;
                                            end_ms = end_ms_1;

                                            if (begin_ms_2 - end_ms_1 < 1000)
                                            {

                                                NewSentence = FinalSentence + FinalSentence_1 + FinalSentence_2;
                                                end_ms = end_ms_2;
                                                k++;
                                            }
                                        }
                                    }
                                }

                                // Same skipping as in zh_subtitle. No duration is recorded in this
                                // pass; the billed one comes from the punctuated pass.
                                i = k;
                                string end_formattime = FormatTime(end_ms);
                                //开始替换正则匹配的字符
                                string replaced_res = NewSentence;

                                var pattern = @"[\p{P}]";
                                // The first branch runs only when nothing matches, so its Replace
                                // returns the sentence unchanged. When punctuation is present,
                                // every mark is deleted. Example: 你好，世界。 becomes 你好世界.
                                var hasNoPunctuation = !Regex.IsMatch(NewSentence, pattern);

                                if (hasNoPunctuation)
                                {
                                    replaced_res = Regex.Replace(NewSentence, pattern, "  ");
                                }
                                else
                                {
                                    replaced_res = Regex.Replace(NewSentence, pattern, "");
                                }


                                //结束替换正则匹配的字符
                                if (!string.IsNullOrWhiteSpace(replaced_res))
                                {
                                    // Empty results, such as a cue made only of punctuation, are
                                    // skipped and take no number.
                                    ksrt++;
                                    writer.WriteLine(ksrt);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(replaced_res);
                                    writer.WriteLine();
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        string msg = "#2010:中文字幕srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }
                    try
                    {
                        // Punctuated .srt for zh_translate, written to srtwithpuncFolder2 under
                        // the input name plus .srt. The rules are the same as above, but each
                        // merge advances i directly instead of going through k.
                        int kpunc = 0;
                        using (StreamWriter writer = new StreamWriter(srtwithpuncFullpath2))
                        {
                            for (int i = 0; i < jArrayResultDetail.Count; i++)
                            {
                                string detailed_result = jArrayResultDetail[i].ToString();
                                JObject j = JObject.Parse(detailed_result);
                                string FinalSentence = j["FinalSentence"].ToString();

                                string NewSentence = FinalSentence;

                                string begin_time1 = j["StartMs"].ToString();
                                //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string Words = j["Words"].ToString();
                                JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                                string Word0 = jArrayWords[0].ToString();
                                JObject jsonWord0 = JObject.Parse(Word0);
                                string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                                int begin_ms1 = int.Parse(begin_time1);
                                int begin_ms = begin_ms1;
                                int OffsetStartTime = int.Parse(OffsetStartMs);
                                if (OffsetStartTime > 30)
                                {
                                    begin_ms = begin_ms1 + OffsetStartTime - 20;
                                }
                                else
                                {
                                    begin_ms = begin_ms1;
                                }
                                string begin_formattime = FormatTime(begin_ms);
                                //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                string end_time = j["EndMs"].ToString();
                                int end_ms = int.Parse(end_time);
                                string detailed_result_1 = "";
                                if (i < jArrayResultDetail.Count - 1)
                                {
                                    detailed_result_1 = jArrayResultDetail[i + 1].ToString();

                                }
                                string detailed_result_2 = "";
                                if (i < jArrayResultDetail.Count - 2)
                                {
                                    detailed_result_2 = jArrayResultDetail[i + 2].ToString();

                                }
                                if (detailed_result_1 != "" && detailed_result_2 != "")
                                {
                                    JObject j1 = JObject.Parse(detailed_result_1);
                                    string FinalSentence_1 = j1["FinalSentence"].ToString();

                                    string begin_time1_1 = j1["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_1 = j1["Words"].ToString();
                                    JArray jArrayWords_1 = (JArray)JsonConvert.DeserializeObject(Words_1);
                                    string Word_10 = jArrayWords_1[0].ToString();
                                    JObject jsonWord_10 = JObject.Parse(Word_10);
                                    string OffsetStartMs_1 = jsonWord_10["OffsetStartMs"].ToString();
                                    int begin_ms1_1 = int.Parse(begin_time1_1);
                                    int OffsetStartTime_1 = int.Parse(OffsetStartMs_1);
                                    int begin_ms_1 = begin_ms1_1 + OffsetStartTime_1;
                                    string begin_formattime_1 = FormatTime(begin_ms_1);
                                    //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string end_time_1 = j1["EndMs"].ToString();
                                    int end_ms_1 = int.Parse(end_time_1);

                                    JObject j2 = JObject.Parse(detailed_result_2);
                                    string FinalSentence_2 = j2["FinalSentence"].ToString();

                                    string begin_time1_2 = j2["StartMs"].ToString();
                                    //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                                    string Words_2 = j2["Words"].ToString();
                                    JArray jArrayWords_2 = (JArray)JsonConvert.DeserializeObject(Words_2);
                                    string Word_20 = jArrayWords_2[0].ToString();
                                    JObject jsonWord_20 = JObject.Parse(Word_20);
                                    string OffsetStartMs_2 = jsonWord_20["OffsetStartMs"].ToString();
                                    int begin_ms1_2 = int.Parse(begin_time1_2);
                                    int OffsetStartTime_2 = int.Parse(OffsetStartMs_2);
                                    int begin_ms_2 = begin_ms1_2 + OffsetStartTime_2;
                                    string end_time_2 = j2["EndMs"].ToString();
                                    int end_ms_2 = int.Parse(end_time_2);
                                    if (FinalSentence_2.Length > 3)
                                    {
                                        if (begin_ms_1 - end_ms < 1000)
                                        {
                                            if (FinalSentence.Length < 4 && FinalSentence_1.Length < 4)
                                            {
                                                NewSentence = FinalSentence + FinalSentence_1;
                                                i++;
                                                end_ms = end_ms_1;
                                            }
                                        }
                                    }
                                    if ((FinalSentence.Length < 4) && (FinalSentence_1.Length < 4) && (FinalSentence_2.Length < 4))
                                    {
                                        if (begin_ms_1 - end_ms < 1000)
                                        {

                                            NewSentence = FinalSentence + FinalSentence_1;
                                            i++;
                                            end_ms = end_ms_1;


                                            if (begin_ms_2 - end_ms_1 < 1000)
                                            {

                                                NewSentence = FinalSentence + FinalSentence_1 + FinalSentence_2;
                                                end_ms = end_ms_2;
                                                i++;
                                            }
                                        }
                                    }
                                }

                                // This pass moved i itself while merging, so it needs no i = k
                                // step.
                                string end_formattime = FormatTime(end_ms);


                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    kpunc++;
                                    // Drops leading spaces while more than one character remains:
                                    // two spaces before ab leave ab, but a lone space is kept.
                                    for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                    {
                                        if (NewSentence[j_2] == ' ')
                                            NewSentence = NewSentence.Substring(j_2 + 1);
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    writer.WriteLine(kpunc);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }
                                // i already points at the last segment merged, so this catches the
                                // final cue, and its end becomes the billed duration.
                                if (i == jArrayResultDetail.Count - 1)
                                {
                                    durationTime = end_ms;
                                }
                            }
                            string durString = durationTime.ToString();

                            double durationDb = double.Parse(durString + ".00", System.Globalization.CultureInfo.InvariantCulture);
                            string durationstr = durationDb.ToString();
                            DateTime today = DateTime.Today;
                            string dateString = today.ToString("yyyyMMdd");

                            // For zh_translate, billing runs after the punctuated file, so a
                            // failure while writing the first .srt does not stop it.
                            double consumption = await Cost(inputFileFullPath, durationstr, connStr);
                            string dblogPath = ConfigurationManager.AppSettings["FtpFolder"] + "\\dblog";
                            if (!Directory.Exists(dblogPath))
                            {
                                Directory.CreateDirectory(dblogPath);
                            }
                            if (consumption >= 0)
                            {
                                double accountwritestate = await Account(consumption, inputFileFullPath, connStr);
                                if (accountwritestate < 0)
                                {
                                    string accounterrorlogFilename = "user_accounterrorlog_" + dateString + ".txt";
                                    string accounterrorlogFileFullpath = Path.Combine(dblogPath, accounterrorlogFilename);
                                    DateTime currentTime = DateTime.Now;
                                    string dataTime = currentTime.ToString();
                                    string accountData = clientName + "/" + consumption + "/" + dataTime;
                                    File.AppendAllText(accounterrorlogFileFullpath, accountData + Environment.NewLine);
                                }
                            }
                            else
                            {
                                string costerrorlogFilename = "user_costerrorlog_" + dateString + ".txt";
                                string costerrorlogFileFullpath = Path.Combine(dblogPath, costerrorlogFilename);
                                string pricestring = "20";
                                DateTime currentTime = DateTime.Now;
                                string dataTime = currentTime.ToString();

                                string APPname = folderName;
                                string costData = clientName + "/" + inputFileName + "/" + durationstr + "/" + pricestring + "/" + APPname + "/" + dataTime;
                                File.AppendAllText(costerrorlogFileFullpath, costData + Environment.NewLine);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers the punctuated file and billing together; an exception while
                        // writing means Cost is never called for this upload.
                        string msg = "#2011:中译外中文srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }
                }
                else if (folderName == "multilang_subtitle")
                {
                    if (!Directory.Exists(srtFolder))
                    {
                        Directory.CreateDirectory(srtFolder);
                    }
                    if (!Directory.Exists(srtwithpuncFolder1))
                    {
                        Directory.CreateDirectory(srtwithpuncFolder1);
                    }
                    try
                    {
                        // SplitSrtwriterWithCost bills the file, and SplitSrtwriter writes the
                        // same cues without billing. SplitSrtwriterWithCost writes its whole file
                        // before its first await (the Cost call), so SplitSrtwriter starts only
                        // after that file's cues are written.
                        SplitSrtwriterWithCost(srtFullpath, ResultDetail, clientName, inputFileFullPath);
                        SplitSrtwriter(srtwithpuncFullpath1, ResultDetail, inputFileFullPath);
                    }
                    catch (Exception ex)
                    {
                        string msg = "#2012:外文字幕外文srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }

                }
                else if (folderName == "multilang_zh")
                {
                    if (!Directory.Exists(srtFolder))
                    {
                        Directory.CreateDirectory(srtFolder);
                    }
                    if (!Directory.Exists(srtwithpuncFolder2))
                    {
                        Directory.CreateDirectory(srtwithpuncFolder2);
                    }
                    try
                    {
                        // The order is the reverse of multilang_subtitle: the unbilled file goes
                        // to srtwithpuncFolder2 first, then the billed one to srt.
                        SplitSrtwriter(srtwithpuncFullpath2, ResultDetail, inputFileFullPath);
                        SplitSrtwriterWithCost(srtFullpath, ResultDetail, clientName, inputFileFullPath);
                    }
                    catch (Exception ex)
                    {
                        string msg = "#2013:外译中外文srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                        APIerrormessage(msg, inputFileFullPath);
                    }
                }
            }
        }
        /// <summary>
        /// Writes subtitle cues split by each segment's WordsNum, then bills the client. Segments
        /// of 1 to 15 words may join following segments that end in a comma, 16 to 30 words are
        /// split in two, and more than 30 are cut into chunks of about 15; a count of 0 writes
        /// nothing. Any exception, including one during billing, becomes note #2014. As an async
        /// void method, callers cannot await it or see its exceptions.
        /// </summary>
        private async void SplitSrtwriterWithCost(string srtpath, string ResultDetail, string clientName, string inputFileFullPath)
        {

            var inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            string folderName = inputFileFullPath.Split('\\')[2];
            try
            {

                // ResultDetail is the JSON text of the segment array, parsed again here so each
                // writer works on its own objects.
                JArray jArrayResultDetail = (JArray)JsonConvert.DeserializeObject(ResultDetail);
                using (StreamWriter writer = new StreamWriter(srtpath))
                {
                    // k numbers the written cues across all segments and chunks; durationTime
                    // receives the billed end time.
                    int k = 0;
                    int durationTime = 0;
                    for (int i = 0; i < jArrayResultDetail.Count; i++)
                    {
                        // Per-segment working values, reset on each pass. The lookahead fields
                        // stay empty when there is no next segment, and the merge tests check for
                        // that.
                        int Num2 = 0;
                        int Num3 = 0;
                        int Num1 = 0;
                        string FinalSentenceNext = "";
                        string FinalSentenceNext2 = "";
                        string NewSentence = "";
                        string end_timeNext = "";
                        string begin_timeNext = "";
                        string end_timeNext2 = "";
                        string begin_timeNext2 = "";
                        string FinalSentencePre = "";
                        string detailed_result = jArrayResultDetail[i].ToString();
                        JObject j = JObject.Parse(detailed_result);
                        // WordsNum is taken as the number of entries in Words; the arrays below
                        // are filled by indexing Words up to WordsNum - 1.
                        string WordsNum1 = j["WordsNum"].ToString();
                        Num1 = int.Parse(WordsNum1);

                        string end_time = j["EndMs"].ToString();
                        string Words = j["Words"].ToString();
                        JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                        string Word0 = jArrayWords[0].ToString();
                        JObject jsonWord0 = JObject.Parse(Word0);
                        string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                        int OffsetStartTime = int.Parse(OffsetStartMs);

                        string FinalSentence = j["FinalSentence"].ToString();

                        string begin_time1 = j["StartMs"].ToString();
                        int begin_ms1 = int.Parse(begin_time1);
                        //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                        int begin_ms = begin_ms1;
                        if (OffsetStartTime > 30)
                        {
                            begin_ms = begin_ms1 + OffsetStartTime - 20;
                        }
                        else
                        {
                            begin_ms = begin_ms1;
                        }

                        int end_ms = int.Parse(end_time);

                        // The previous segment's raw text decides whether this cue is capitalised.
                        // It is read from the array even if that segment was merged into an
                        // earlier cue.
                        if (i > 0)
                        {
                            string detailed_resultPre = jArrayResultDetail[i - 1].ToString();
                            JObject jPre = JObject.Parse(detailed_resultPre);
                            FinalSentencePre = jPre["FinalSentence"].ToString();
                        }
                        // The lookahead reads only what the merge test needs: text, word count and
                        // times of the next two segments.
                        if (i < jArrayResultDetail.Count - 1)
                        {
                            string detailed_resultNext = jArrayResultDetail[i + 1].ToString();
                            JObject jnext = JObject.Parse(detailed_resultNext);
                            FinalSentenceNext = jnext["FinalSentence"].ToString();
                            string WordsNum2 = jnext["WordsNum"].ToString();
                            Num2 = int.Parse(WordsNum2);
                            end_timeNext = jnext["EndMs"].ToString();
                            begin_timeNext = jnext["StartMs"].ToString();

                        }
                        if (i < jArrayResultDetail.Count - 2)
                        {
                            string detailed_resultNext2 = jArrayResultDetail[i + 2].ToString();
                            JObject jnext2 = JObject.Parse(detailed_resultNext2);
                            FinalSentenceNext2 = jnext2["FinalSentence"].ToString();
                            string WordsNum3 = jnext2["WordsNum"].ToString();
                            Num3 = int.Parse(WordsNum3);
                            end_timeNext2 = jnext2["EndMs"].ToString();
                            begin_timeNext2 = jnext2["StartMs"].ToString();

                        }

                        // A short segment is kept whole unless it ends with a comma and can take
                        // in the next one. Example: Num1 6 ending in a comma, next Num2 5, gap 400
                        // ms: 11 < 16, so the two join and i advances. A third joins only if the
                        // joined text still ends in a comma and the total stays under 16.
                        if (Num1 < 16 && Num1 != 0)
                        {

                            NewSentence = FinalSentence;
                            if (begin_timeNext != "" && end_timeNext != "")
                            {
                                int beginnext_ms = int.Parse(begin_timeNext);
                                int endnext_ms = int.Parse(end_timeNext);
                                if (beginnext_ms - end_ms < 1000)
                                {
                                    // LastIndexOf(',') equals Length - 1 only when the last
                                    // character is an ASCII comma; a full-width comma does not
                                    // count.
                                    if ((FinalSentence.LastIndexOf(',') == FinalSentence.Length - 1) && ((Num1 + Num2) < 16) && FinalSentenceNext != "" && end_timeNext != "")
                                    {
                                        NewSentence = FinalSentence + FinalSentenceNext;
                                        end_time = end_timeNext;
                                        end_ms = int.Parse(end_time);
                                        // Raising i makes the for loop skip the merged segment,
                                        // and the i == Count - 1 test at the end then sees the
                                        // merged end time.
                                        i++;

                                        if (begin_timeNext2 != "" && end_timeNext2 != "")
                                        {
                                            int beginnext2_ms = int.Parse(begin_timeNext2);
                                            // The second gap is measured from the next segment's
                                            // own end, which is also the joined cue's end at this
                                            // point.
                                            if (beginnext2_ms - endnext_ms < 1000)
                                            {
                                                if ((NewSentence.LastIndexOf(',') == NewSentence.Length - 1) && ((Num1 + Num2 + Num3) < 16) && FinalSentenceNext2 != "" && end_timeNext2 != "")
                                                {
                                                    NewSentence = NewSentence + FinalSentenceNext2;
                                                    end_time = end_timeNext2;
                                                    end_ms = int.Parse(end_time);
                                                    i++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；

                            if (OffsetStartTime > 30)
                            {
                                begin_ms = begin_ms1 + OffsetStartTime - 20;
                            }
                            else
                            {
                                begin_ms = begin_ms1;
                            }

                            // begin_ms was just recomputed with the same rule as before the merge,
                            // so merging changes only the end time.
                            string begin_formattime = FormatTime(begin_ms);
                            string end_formattime = FormatTime(end_ms);
                            //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                            if (!string.IsNullOrWhiteSpace(NewSentence))
                            {
                                k++;
                                for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                {
                                    if (NewSentence[j_2] == ' ')
                                        NewSentence = NewSentence.Substring(j_2 + 1);
                                    else
                                    {
                                        break;
                                    }
                                }
                                // Uppercases the first character when the preceding segment ends
                                // with . ! or ?, so a new sentence starts with a capital.
                                // char.ToUpper leaves characters without case unchanged.
                                if (IsLastCharacterPunctuation(FinalSentencePre))
                                {
                                    // 将首字母大写
                                    char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                    NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                }
                                writer.WriteLine(k);
                                writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                writer.WriteLine(NewSentence);
                                writer.WriteLine();
                            }
                        }
                        else if (Num1 > 30)
                        {
                            // The chunk count is Num1 / 15 rounded up. Example: 40 words give n =
                            // 3, and 45 words also give 3.
                            int remainder = Num1 % 15;
                            int quotient = Num1 / 15;
                            int n;
                            if (remainder == 0)
                            {
                                n = quotient;
                            }
                            else
                            {
                                n = quotient + 1;
                            }

                            // The arrays start with one slot and grow by one after each word
                            // except the last, ending with exactly Num1 slots, indexed 0 to Num1 -
                            // 1.
                            string[] words = new string[1];
                            string[] startoffsets = new string[1];
                            string[] endoffsets = new string[1];
                            // jArrayWords[w] throws if Words has fewer entries than WordsNum; the
                            // catch then abandons the whole file and its billing.
                            for (int w = 0; w < Num1; w++)
                            {
                                string Word = jArrayWords[w].ToString();
                                JObject jsonWord = JObject.Parse(Word);
                                words[w] = jsonWord["Word"].ToString();
                                startoffsets[w] = jsonWord["OffsetStartMs"].ToString();
                                endoffsets[w] = jsonWord["OffsetEndMs"].ToString();
                                if (w < Num1 - 1)
                                {
                                    Array.Resize(ref words, words.Length + 1);
                                    Array.Resize(ref startoffsets, startoffsets.Length + 1);
                                    Array.Resize(ref endoffsets, endoffsets.Length + 1);
                                }

                            }
                            string temSentence = "";
                            string temSentencepre = "";
                            int charMax = 15;
                            int startCharNum = 0;
                            // startCharNum and lastCharNum bound the current chunk, words
                            // startCharNum up to lastCharNum - 1. charMax is the size of the next
                            // chunk, at most 15.
                            int lastCharNum = 15;
                            for (int lineNum = 0; lineNum < n; lineNum++)
                            {
                                bool ispunc = false;
                                // The break point moves forward: up to three words from
                                // lastCharNum are checked (fewer near the end), and the chunk ends
                                // just after the first one containing , . ! ? : or -. Example with
                                // 40 unpunctuated words: chunks 0-14, 15-29 and 30-39. If word 16
                                // were day, (with a comma), the first chunk would end after it, at
                                // index 17.
                                if (lastCharNum <= Num1)
                                {
                                    if (Num1 - lastCharNum > 3)
                                    {
                                        for (int cn = 0; cn < 3; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }
                                    }
                                    else if (Num1 - lastCharNum > 2)
                                    {
                                        for (int cn = 0; cn < 2; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }
                                    }
                                    else if (Num1 - lastCharNum > 1)
                                    {
                                        for (int cn = 0; cn < 1; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }

                                    }
                                    // charMax becomes the number of words left after this chunk,
                                    // capped at 15. When none are left it is 0, and the loop
                                    // breaks after writing this chunk.
                                    int charCount = (Num1 - lastCharNum);
                                    if (charCount > 15)
                                    {
                                        charMax = 15;
                                    }
                                    else
                                    {
                                        charMax = charCount;
                                    }
                                    // Joins the chunk's words with single spaces, with no space
                                    // after the last word.
                                    for (int charNum = startCharNum; charNum < lastCharNum; charNum++)
                                    {

                                        if (charNum <= lastCharNum - 2)
                                        {
                                            temSentence = temSentence + words[charNum] + " ";
                                        }
                                        else if (charNum == lastCharNum - 1)
                                        {
                                            temSentence = temSentence + words[charNum];
                                        }
                                    }
                                    NewSentence = temSentence;
                                    // lastCharNum - 1 is the last word of this chunk, so its end
                                    // offset closes the cue.
                                    string OffsetEndMs = endoffsets[lastCharNum - 1];
                                    OffsetStartMs = startoffsets[startCharNum];
                                    OffsetStartTime = int.Parse(OffsetStartMs);
                                    int OffsetEndTime = int.Parse(OffsetEndMs);
                                    // Chunk times are the segment's StartMs plus the word offsets
                                    // of the chunk's first and last words, without the 20 ms
                                    // pull-back used for whole segments. Example: StartMs 10000,
                                    // word 15 starts at offset 5200 and word 29 ends at 9800,
                                    // giving 00:00:15,200 --> 00:00:19,800.
                                    begin_ms = begin_ms1 + OffsetStartTime;
                                    end_ms = begin_ms1 + OffsetEndTime;
                                    string begin_formattime = FormatTime(begin_ms);
                                    string end_formattime = FormatTime(end_ms);
                                    startCharNum = lastCharNum;
                                    // The next chunk starts where this one ended and tentatively
                                    // spans charMax words; the punctuation shift may extend it.
                                    lastCharNum = charMax + lastCharNum;
                                    if (!string.IsNullOrWhiteSpace(NewSentence))
                                    {
                                        k++;
                                        for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                        {
                                            if (NewSentence[j_2] == ' ')
                                                NewSentence = NewSentence.Substring(j_2 + 1);
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        // A later chunk is capitalised according to the text of
                                        // the previous chunk. The first chunk is compared with an
                                        // empty string and is never capitalised here.
                                        if (IsLastCharacterPunctuation(temSentencepre))
                                        {
                                            // 将首字母大写
                                            char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                            NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                        }
                                        writer.WriteLine(k);
                                        writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                        writer.WriteLine(NewSentence);
                                        writer.WriteLine();
                                    }
                                    temSentence = "";
                                    // Remembered so the next chunk's capitalisation follows how
                                    // this chunk ended.
                                    temSentencepre = NewSentence;
                                    if (charMax == 0)
                                        break;
                                }
                            }

                        }
                        else if (15 < Num1 && Num1 < 31)
                        {
                            // Two-way split at half the words, rounded down, then moved by the
                            // same punctuation rule. Example: 20 words split at 10. If word 11 is
                            // time, (with a comma), the first cue gets words 0-11 and the second
                            // 12-19.
                            int charNum1 = Num1 / 2;
                            int charNum2 = Num1 - charNum1;
                            string[] words = new string[1];
                            string[] startoffsets = new string[1];
                            string[] endoffsets = new string[1];
                            for (int w = 0; w < Num1; w++)
                            {
                                string Word = jArrayWords[w].ToString();
                                JObject jsonWord = JObject.Parse(Word);
                                words[w] = jsonWord["Word"].ToString();
                                startoffsets[w] = jsonWord["OffsetStartMs"].ToString();
                                endoffsets[w] = jsonWord["OffsetEndMs"].ToString();
                                if (w < Num1 - 1)
                                {
                                    Array.Resize(ref words, words.Length + 1);
                                    Array.Resize(ref startoffsets, startoffsets.Length + 1);
                                    Array.Resize(ref endoffsets, endoffsets.Length + 1);
                                }

                            }
                            string temSentence = "";
                            int lastCharNum = charNum1;
                            var ispunccharString = words[charNum1].ToString();
                            bool ispunc = IsNextcharpunc(ispunccharString);
                            if (lastCharNum <= Num1)
                            {
                                if (Num1 - lastCharNum > 3)
                                {
                                    for (int cn = 0; cn < 3; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }
                                }
                                else if (Num1 - lastCharNum > 2)
                                {
                                    for (int cn = 0; cn < 2; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }
                                }
                                else if (Num1 - lastCharNum > 1)
                                {
                                    for (int cn = 0; cn < 1; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }

                                }
                                // First half: words 0 to lastCharNum - 1, joined with single
                                // spaces.
                                for (int charNum = 0; charNum < lastCharNum; charNum++)
                                {
                                    if (charNum < lastCharNum - 1)
                                    {
                                        temSentence = temSentence + words[charNum] + " ";
                                    }
                                    else
                                    {
                                        temSentence = temSentence + words[charNum];
                                    }
                                }
                                NewSentence = temSentence;
                                string OffsetEndMs = endoffsets[lastCharNum - 1];
                                // The first half starts at StartMs plus word 0's offset, with no
                                // pull-back; OffsetStartTime still holds that offset here.
                                begin_ms = begin_ms1 + OffsetStartTime;
                                int OffsetEndTime = int.Parse(OffsetEndMs);
                                end_ms = begin_ms1 + OffsetEndTime;
                                string begin_formattime = FormatTime(begin_ms);
                                string end_formattime = FormatTime(end_ms);

                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    k++;
                                    for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                    {
                                        if (NewSentence[j_2] == ' ')
                                            NewSentence = NewSentence.Substring(j_2 + 1);
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    if (IsLastCharacterPunctuation(FinalSentencePre))
                                    {
                                        // 将首字母大写
                                        char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                        NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                    }
                                    writer.WriteLine(k);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }

                                string temSentence1 = "";
                                // Second half: words lastCharNum to Num1 - 1. With at least 16
                                // words and a shift of at most 3, words are always left for it.
                                for (int charNum = lastCharNum; charNum < Num1; charNum++)
                                {
                                    if (charNum < Num1 - 1)
                                    {
                                        temSentence1 = temSentence1 + words[charNum] + " ";
                                    }
                                    else
                                    {
                                        temSentence1 = temSentence1 + words[charNum];
                                    }
                                }
                                NewSentence = temSentence1;
                                // OffsetStartMs and OffsetStartTime are reused for the second
                                // half's first word.
                                OffsetStartMs = startoffsets[lastCharNum];
                                string OffsetEndMs1 = endoffsets[Num1 - 1];
                                OffsetStartTime = int.Parse(OffsetStartMs);
                                int OffsetEndTime1 = int.Parse(OffsetEndMs1);
                                begin_ms = begin_ms1 + OffsetStartTime;
                                end_ms = begin_ms1 + OffsetEndTime1;
                                begin_formattime = FormatTime(begin_ms);
                                end_formattime = FormatTime(end_ms);

                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    k++;
                                    for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                    {
                                        if (NewSentence[j_2] == ' ')
                                            NewSentence = NewSentence.Substring(j_2 + 1);
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    // The second half is capitalised when the first half's text
                                    // ended with . ! or ?.
                                    if (IsLastCharacterPunctuation(temSentence))
                                    {
                                        // 将首字母大写
                                        char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                        NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                    }
                                    writer.WriteLine(k);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }
                            }
                        }
                        // When the last segment has been handled, its end, or its last chunk's
                        // end, becomes the billed duration.
                        if (i == jArrayResultDetail.Count - 1)
                        {
                            durationTime = end_ms;
                        }

                    }
                    string durString = durationTime.ToString();

                    double durationDb = double.Parse(durString + ".00", System.Globalization.CultureInfo.InvariantCulture);
                    string durationstr = durationDb.ToString();
                    DateTime today = DateTime.Today;
                    string dateString = today.ToString("yyyyMMdd");

                    // Billing runs inside the using block, after the last cue has been written.
                    double consumption = await Cost(inputFileFullPath, durationstr, connStr);
                    string dblogPath = ConfigurationManager.AppSettings["FtpFolder"] + "\\dblog";
                    if (!Directory.Exists(dblogPath))
                    {
                        Directory.CreateDirectory(dblogPath);
                    }
                    if (consumption >= 0)
                    {
                        double accountwritestate = await Account(consumption, inputFileFullPath, connStr);
                        if (accountwritestate < 0)
                        {
                            string accounterrorlogFilename = "user_accounterrorlog_" + dateString + ".txt";
                            string accounterrorlogFileFullpath = Path.Combine(dblogPath, accounterrorlogFilename);
                            DateTime currentTime = DateTime.Now;
                            string dataTime = currentTime.ToString();
                            string accountData = clientName + "/" + consumption + "/" + dataTime;
                            File.AppendAllText(accounterrorlogFileFullpath, accountData + Environment.NewLine);
                        }
                    }
                    else
                    {
                        string costerrorlogFilename = "user_costerrorlog_" + dateString + ".txt";
                        string costerrorlogFileFullpath = Path.Combine(dblogPath, costerrorlogFilename);
                        string pricestring = "20";
                        DateTime currentTime = DateTime.Now;
                        string dataTime = currentTime.ToString();

                        string APPname = folderName;
                        string costData = clientName + "/" + inputFileName + "/" + durationstr + "/" + pricestring + "/" + APPname + "/" + dataTime;
                        File.AppendAllText(costerrorlogFileFullpath, costData + Environment.NewLine);
                    }
                }

            }
            catch (Exception ex)
            {
                string msg = "#2014:外文分行srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                APIerrormessage(msg, inputFileFullPath);
            }
        }
        /// <summary>
        /// Writes one cue per segment, with no merging or splitting. The start uses the first-word
        /// pull-back rule and the end is EndMs; leading spaces are removed, and the first letter is
        /// uppercased after a segment that ends a sentence. Errors become note #2015.
        /// </summary>
        private void UnsplitSrtwriter(string srtpath, string ResultDetail, string inputFileFullPath)
        {
            textBox1.Text += srtpath;
            textBox1.AppendText(Environment.NewLine);
            try
            {

                int k = 0;
                // Parsed fresh from the JSON text, as in the other writers.
                JArray jArrayResultDetail = (JArray)JsonConvert.DeserializeObject(ResultDetail);
                using (StreamWriter writer = new StreamWriter(srtpath))
                {
                    for (int i = 0; i < jArrayResultDetail.Count; i++)
                    {

                        string FinalSentencePre = "";
                        if (i > 0)
                        {
                            string detailed_resultPre = jArrayResultDetail[i - 1].ToString();
                            JObject jPre = JObject.Parse(detailed_resultPre);
                            FinalSentencePre = jPre["FinalSentence"].ToString();
                        }
                        string detailed_result = jArrayResultDetail[i].ToString();
                        JObject j = JObject.Parse(detailed_result);
                        string FinalSentence = j["FinalSentence"].ToString();
                        string Words = j["Words"].ToString();
                        JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                        string Word0 = jArrayWords[0].ToString();
                        JObject jsonWord0 = JObject.Parse(Word0);
                        string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                        string begin_time1 = j["StartMs"].ToString();
                        //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                        int begin_ms1 = int.Parse(begin_time1);
                        int OffsetStartTime = int.Parse(OffsetStartMs);
                        int begin_ms = begin_ms1;
                        if (OffsetStartTime > 30)
                        {
                            begin_ms = begin_ms1 + OffsetStartTime - 20;
                        }
                        else
                        {
                            begin_ms = begin_ms1;
                        }
                        string begin_formattime = FormatTime(begin_ms);
                        //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                        string end_time = j["EndMs"].ToString();
                        int end_ms = int.Parse(end_time);
                        string end_formattime = FormatTime(end_ms);
                        // Empty or whitespace-only segments produce no cue and take no number.
                        if (!string.IsNullOrWhiteSpace(FinalSentence))
                        {
                            k++;
                            for (int j_2 = 0; j_2 < FinalSentence.Length - 1; )
                            {
                                if (FinalSentence[j_2] == ' ')
                                    FinalSentence = FinalSentence.Substring(j_2 + 1);
                                else
                                {
                                    break;
                                }
                            }
                            if (IsLastCharacterPunctuation(FinalSentencePre))
                            {
                                // 将首字母大写
                                char upperFirstLetter = char.ToUpper(FinalSentence[0]);
                                FinalSentence = upperFirstLetter + FinalSentence.Substring(1);
                            }
                            writer.WriteLine(k);
                            writer.WriteLine(begin_formattime + " --> " + end_formattime);
                            writer.WriteLine(FinalSentence);
                            writer.WriteLine();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "#2015:外文不分行srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                APIerrormessage(msg, inputFileFullPath);
            }
        }

        /// <summary>
        /// Same cue layout as SplitSrtwriterWithCost, rule for rule, but without billing. A change
        /// to the splitting rules has to be made in both.
        /// </summary>
        private void SplitSrtwriter(string srtpath, string ResultDetail, string inputFileFullPath)
        {
            var inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            try
            {
                JArray jArrayResultDetail = (JArray)JsonConvert.DeserializeObject(ResultDetail);
                using (StreamWriter writer = new StreamWriter(srtpath))
                {
                    int k = 0;
                    int durationTime = 0;
                    for (int i = 0; i < jArrayResultDetail.Count; i++)
                    {
                        int Num2 = 0;
                        int Num3 = 0;
                        int Num1 = 0;
                        string FinalSentenceNext = "";
                        string FinalSentenceNext2 = "";
                        string NewSentence = "";
                        string end_timeNext = "";
                        string begin_timeNext = "";
                        string end_timeNext2 = "";
                        string begin_timeNext2 = "";
                        string FinalSentencePre = "";
                        string detailed_result = jArrayResultDetail[i].ToString();
                        JObject j = JObject.Parse(detailed_result);
                        string WordsNum1 = j["WordsNum"].ToString();
                        Num1 = int.Parse(WordsNum1);

                        string end_time = j["EndMs"].ToString();
                        string Words = j["Words"].ToString();
                        JArray jArrayWords = (JArray)JsonConvert.DeserializeObject(Words);
                        string Word0 = jArrayWords[0].ToString();
                        JObject jsonWord0 = JObject.Parse(Word0);
                        string OffsetStartMs = jsonWord0["OffsetStartMs"].ToString();
                        int OffsetStartTime = int.Parse(OffsetStartMs);

                        string FinalSentence = j["FinalSentence"].ToString();

                        string begin_time1 = j["StartMs"].ToString();
                        int begin_ms1 = int.Parse(begin_time1);
                        //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                        int begin_ms = begin_ms1;
                        if (OffsetStartTime > 30)
                        {
                            begin_ms = begin_ms1 + OffsetStartTime - 20;
                        }
                        else
                        {
                            begin_ms = begin_ms1;
                        }

                        int end_ms = int.Parse(end_time);

                        if (i > 0)
                        {
                            string detailed_resultPre = jArrayResultDetail[i - 1].ToString();
                            JObject jPre = JObject.Parse(detailed_resultPre);
                            FinalSentencePre = jPre["FinalSentence"].ToString();
                        }
                        if (i < jArrayResultDetail.Count - 1)
                        {
                            string detailed_resultNext = jArrayResultDetail[i + 1].ToString();
                            JObject jnext = JObject.Parse(detailed_resultNext);
                            FinalSentenceNext = jnext["FinalSentence"].ToString();
                            string WordsNum2 = jnext["WordsNum"].ToString();
                            Num2 = int.Parse(WordsNum2);
                            end_timeNext = jnext["EndMs"].ToString();
                            begin_timeNext = jnext["StartMs"].ToString();

                        }
                        if (i < jArrayResultDetail.Count - 2)
                        {
                            string detailed_resultNext2 = jArrayResultDetail[i + 2].ToString();
                            JObject jnext2 = JObject.Parse(detailed_resultNext2);
                            FinalSentenceNext2 = jnext2["FinalSentence"].ToString();
                            string WordsNum3 = jnext2["WordsNum"].ToString();
                            Num3 = int.Parse(WordsNum3);
                            end_timeNext2 = jnext2["EndMs"].ToString();
                            begin_timeNext2 = jnext2["StartMs"].ToString();

                        }

                        if (Num1 < 16 && Num1 != 0)
                        {

                            NewSentence = FinalSentence;
                            if (begin_timeNext != "" && end_timeNext != "")
                            {
                                int beginnext_ms = int.Parse(begin_timeNext);
                                int endnext_ms = int.Parse(end_timeNext);
                                if (beginnext_ms - end_ms < 1000)
                                {
                                    if ((FinalSentence.LastIndexOf(',') == FinalSentence.Length - 1) && ((Num1 + Num2) < 16) && FinalSentenceNext != "" && end_timeNext != "")
                                    {
                                        NewSentence = FinalSentence + FinalSentenceNext;
                                        end_time = end_timeNext;
                                        end_ms = int.Parse(end_time);
                                        i++;

                                        if (begin_timeNext2 != "" && end_timeNext2 != "")
                                        {
                                            int beginnext2_ms = int.Parse(begin_timeNext2);
                                            if (beginnext2_ms - endnext_ms < 1000)
                                            {
                                                if ((NewSentence.LastIndexOf(',') == NewSentence.Length - 1) && ((Num1 + Num2 + Num3) < 16) && FinalSentenceNext2 != "" && end_timeNext2 != "")
                                                {
                                                    NewSentence = NewSentence + FinalSentenceNext2;
                                                    end_time = end_timeNext2;
                                                    end_ms = int.Parse(end_time);
                                                    i++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            //以下赋值是为了修正第一句转写结果可能会丢失头部信息的问题；

                            if (OffsetStartTime > 30)
                            {
                                begin_ms = begin_ms1 + OffsetStartTime - 20;
                            }
                            else
                            {
                                begin_ms = begin_ms1;
                            }

                            string begin_formattime = FormatTime(begin_ms);
                            string end_formattime = FormatTime(end_ms);
                            //以上赋值是为了修正第一句转写结果可能会丢失头部信息的问题；
                            if (!string.IsNullOrWhiteSpace(NewSentence))
                            {
                                k++;
                                for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                {
                                    if (NewSentence[j_2] == ' ')
                                        NewSentence = NewSentence.Substring(j_2 + 1);
                                    else
                                    {
                                        break;
                                    }
                                }
                                if (IsLastCharacterPunctuation(FinalSentencePre))
                                {
                                    // 将首字母大写
                                    char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                    NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                }
                                writer.WriteLine(k);
                                writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                writer.WriteLine(NewSentence);
                                writer.WriteLine();
                            }
                        }
                        else if (Num1 > 30)
                        {
                            int remainder = Num1 % 15;
                            int quotient = Num1 / 15;
                            int n;
                            if (remainder == 0)
                            {
                                n = quotient;
                            }
                            else
                            {
                                n = quotient + 1;
                            }

                            string[] words = new string[1];
                            string[] startoffsets = new string[1];
                            string[] endoffsets = new string[1];
                            for (int w = 0; w < Num1; w++)
                            {
                                string Word = jArrayWords[w].ToString();
                                JObject jsonWord = JObject.Parse(Word);
                                words[w] = jsonWord["Word"].ToString();
                                startoffsets[w] = jsonWord["OffsetStartMs"].ToString();
                                endoffsets[w] = jsonWord["OffsetEndMs"].ToString();
                                if (w < Num1 - 1)
                                {
                                    Array.Resize(ref words, words.Length + 1);
                                    Array.Resize(ref startoffsets, startoffsets.Length + 1);
                                    Array.Resize(ref endoffsets, endoffsets.Length + 1);
                                }

                            }
                            string temSentence = "";
                            string temSentencepre = "";
                            int charMax = 15;
                            int startCharNum = 0;
                            int lastCharNum = 15;
                            for (int lineNum = 0; lineNum < n; lineNum++)
                            {
                                bool ispunc = false;
                                if (lastCharNum <= Num1)
                                {
                                    if (Num1 - lastCharNum > 3)
                                    {
                                        for (int cn = 0; cn < 3; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }
                                    }
                                    else if (Num1 - lastCharNum > 2)
                                    {
                                        for (int cn = 0; cn < 2; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }
                                    }
                                    else if (Num1 - lastCharNum > 1)
                                    {
                                        for (int cn = 0; cn < 1; cn++)
                                        {
                                            var ispunccharString = words[lastCharNum + cn].ToString();
                                            ispunc = IsNextcharpunc(ispunccharString);
                                            if (ispunc)
                                            {
                                                lastCharNum = lastCharNum + cn + 1;
                                                break;
                                            }
                                        }

                                    }
                                    int charCount = (Num1 - lastCharNum);
                                    if (charCount > 15)
                                    {
                                        charMax = 15;
                                    }
                                    else
                                    {
                                        charMax = charCount;
                                    }
                                    for (int charNum = startCharNum; charNum < lastCharNum; charNum++)
                                    {

                                        if (charNum <= lastCharNum - 2)
                                        {
                                            temSentence = temSentence + words[charNum] + " ";
                                        }
                                        else if (charNum == lastCharNum - 1)
                                        {
                                            temSentence = temSentence + words[charNum];
                                        }
                                    }
                                    NewSentence = temSentence;
                                    string OffsetEndMs = endoffsets[lastCharNum - 1];
                                    OffsetStartMs = startoffsets[startCharNum];
                                    OffsetStartTime = int.Parse(OffsetStartMs);
                                    int OffsetEndTime = int.Parse(OffsetEndMs);
                                    begin_ms = begin_ms1 + OffsetStartTime;
                                    end_ms = begin_ms1 + OffsetEndTime;
                                    string begin_formattime = FormatTime(begin_ms);
                                    string end_formattime = FormatTime(end_ms);
                                    startCharNum = lastCharNum;
                                    lastCharNum = charMax + lastCharNum;
                                    if (!string.IsNullOrWhiteSpace(NewSentence))
                                    {
                                        k++;
                                        for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                        {
                                            if (NewSentence[j_2] == ' ')
                                                NewSentence = NewSentence.Substring(j_2 + 1);
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        if (IsLastCharacterPunctuation(temSentencepre))
                                        {
                                            // 将首字母大写
                                            char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                            NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                        }
                                        writer.WriteLine(k);
                                        writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                        writer.WriteLine(NewSentence);
                                        writer.WriteLine();
                                    }
                                    temSentence = "";
                                    temSentencepre = NewSentence;
                                    if (charMax == 0)
                                        break;
                                }
                            }

                        }
                        else if (15 < Num1 && Num1 < 31)
                        {
                            int charNum1 = Num1 / 2;
                            int charNum2 = Num1 - charNum1;
                            string[] words = new string[1];
                            string[] startoffsets = new string[1];
                            string[] endoffsets = new string[1];
                            for (int w = 0; w < Num1; w++)
                            {
                                string Word = jArrayWords[w].ToString();
                                JObject jsonWord = JObject.Parse(Word);
                                words[w] = jsonWord["Word"].ToString();
                                startoffsets[w] = jsonWord["OffsetStartMs"].ToString();
                                endoffsets[w] = jsonWord["OffsetEndMs"].ToString();
                                if (w < Num1 - 1)
                                {
                                    Array.Resize(ref words, words.Length + 1);
                                    Array.Resize(ref startoffsets, startoffsets.Length + 1);
                                    Array.Resize(ref endoffsets, endoffsets.Length + 1);
                                }

                            }
                            string temSentence = "";
                            int lastCharNum = charNum1;
                            var ispunccharString = words[charNum1].ToString();
                            bool ispunc = IsNextcharpunc(ispunccharString);
                            if (lastCharNum <= Num1)
                            {
                                if (Num1 - lastCharNum > 3)
                                {
                                    for (int cn = 0; cn < 3; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }
                                }
                                else if (Num1 - lastCharNum > 2)
                                {
                                    for (int cn = 0; cn < 2; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }
                                }
                                else if (Num1 - lastCharNum > 1)
                                {
                                    for (int cn = 0; cn < 1; cn++)
                                    {
                                        ispunccharString = words[lastCharNum + cn].ToString();
                                        ispunc = IsNextcharpunc(ispunccharString);
                                        if (ispunc)
                                        {
                                            lastCharNum = lastCharNum + cn + 1;
                                            break;
                                        }
                                    }

                                }
                                for (int charNum = 0; charNum < lastCharNum; charNum++)
                                {
                                    if (charNum < lastCharNum - 1)
                                    {
                                        temSentence = temSentence + words[charNum] + " ";
                                    }
                                    else
                                    {
                                        temSentence = temSentence + words[charNum];
                                    }
                                }
                                NewSentence = temSentence;
                                string OffsetEndMs = endoffsets[lastCharNum - 1];
                                begin_ms = begin_ms1 + OffsetStartTime;
                                int OffsetEndTime = int.Parse(OffsetEndMs);
                                end_ms = begin_ms1 + OffsetEndTime;
                                string begin_formattime = FormatTime(begin_ms);
                                string end_formattime = FormatTime(end_ms);

                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    k++;
                                    for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                    {
                                        if (NewSentence[j_2] == ' ')
                                            NewSentence = NewSentence.Substring(j_2 + 1);
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    if (IsLastCharacterPunctuation(FinalSentencePre))
                                    {
                                        // 将首字母大写
                                        char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                        NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                    }
                                    writer.WriteLine(k);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }

                                string temSentence1 = "";
                                for (int charNum = lastCharNum; charNum < Num1; charNum++)
                                {
                                    if (charNum < Num1 - 1)
                                    {
                                        temSentence1 = temSentence1 + words[charNum] + " ";
                                    }
                                    else
                                    {
                                        temSentence1 = temSentence1 + words[charNum];
                                    }
                                }
                                NewSentence = temSentence1;
                                OffsetStartMs = startoffsets[lastCharNum];
                                string OffsetEndMs1 = endoffsets[Num1 - 1];
                                OffsetStartTime = int.Parse(OffsetStartMs);
                                int OffsetEndTime1 = int.Parse(OffsetEndMs1);
                                begin_ms = begin_ms1 + OffsetStartTime;
                                end_ms = begin_ms1 + OffsetEndTime1;
                                begin_formattime = FormatTime(begin_ms);
                                end_formattime = FormatTime(end_ms);

                                if (!string.IsNullOrWhiteSpace(NewSentence))
                                {
                                    k++;
                                    for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                                    {
                                        if (NewSentence[j_2] == ' ')
                                            NewSentence = NewSentence.Substring(j_2 + 1);
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    if (IsLastCharacterPunctuation(temSentence))
                                    {
                                        // 将首字母大写
                                        char upperFirstLetter = char.ToUpper(NewSentence[0]);
                                        NewSentence = upperFirstLetter + NewSentence.Substring(1);
                                    }
                                    writer.WriteLine(k);
                                    writer.WriteLine(begin_formattime + " --> " + end_formattime);
                                    writer.WriteLine(NewSentence);
                                    writer.WriteLine();
                                }
                            }
                        }
                        if (i == jArrayResultDetail.Count - 1)
                        {
                            durationTime = end_ms;
                        }

                    }
                    // The duration is computed but not billed; billing for this upload comes from
                    // the SplitSrtwriterWithCost call beside this one.
                    string durString = durationTime.ToString();

                    double durationDb = double.Parse(durString + ".00", System.Globalization.CultureInfo.InvariantCulture);
                }

            }
            catch (Exception ex)
            {
                string msg = "#2018:外文翻译srt转写错误，请尝试重新上传文件，或联系客服" + ex;
                APIerrormessage(msg, inputFileFullPath);
            }
        }
        /// <summary>
        /// Writes the transcript one sentence per line, bills the client, then for multitranslate
        /// copies the lines to transtxtFullPath. Lines break after . ! ? ; and their full-width
        /// forms. Billing uses the durationTime passed in, the last segment's EndMs.
        /// </summary>
        private async void Txtwriter(string txtFullpath, string transtxtFullPath, string Result, string inputFileFullPath, int durationTime, string clientName)
        {
            var inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            string folderName = inputFileFullPath.Split('\\')[2];
            string pattern = @"([.!?;。！？；])";
            string replacement = "$1\n";
            // Example: hello there. how are you? fine becomes the lines hello there., a leading
            // space plus how are you?, and a leading space plus fine. After trimming and
            // capitalising they are written as Hello there., How are you? and Fine.
            string result = Regex.Replace(Result, pattern, replacement);
            // Splitting on both CRLF and LF handles line breaks already present in Result as well
            // as the ones just inserted. A break at the very end leaves an empty last line, which
            // is written as a blank line.
            string[] lines = result.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            try
            {

                // The writer overwrites txtFullpath, and billing below runs only after it has been
                // closed.
                using (StreamWriter writer = new StreamWriter(txtFullpath))
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string NewSentence = lines[i];
                        for (int j_2 = 0; j_2 < NewSentence.Length - 1; )
                        {
                            if (NewSentence[j_2] == ' ')
                                NewSentence = NewSentence.Substring(j_2 + 1);
                            else
                            {
                                break;
                            }
                        }
                        // Lines of exactly two characters are written without capitalising, while
                        // one-character lines are uppercased.
                        if (NewSentence != "" && NewSentence.Length > 2)
                        {
                            char upperFirstLetter = char.ToUpper(NewSentence[0]);
                            NewSentence = upperFirstLetter + NewSentence.Substring(1);
                        }
                        else if (NewSentence.Length == 1)
                        {
                            char upperFirstLetter = char.ToUpper(NewSentence[0]);
                            NewSentence = upperFirstLetter.ToString();
                        }
                        // Every line is written, including empty ones, so the file keeps one blank
                        // line for each empty split result.
                        writer.WriteLine(NewSentence);
                    }
                }
                string durString = durationTime.ToString();

                double durationDb = double.Parse(durString + ".00", System.Globalization.CultureInfo.InvariantCulture);
                string durationstr = durationDb.ToString();
                DateTime today = DateTime.Today;
                string dateString = today.ToString("yyyyMMdd");

                double consumption = await Cost(inputFileFullPath, durationstr, connStr);
                string dblogPath = ConfigurationManager.AppSettings["FtpFolder"] + "\\dblog";
                if (!Directory.Exists(dblogPath))
                {
                    Directory.CreateDirectory(dblogPath);
                }
                if (consumption >= 0)
                {
                    double accountwritestate = await Account(consumption, inputFileFullPath, connStr);
                    if (accountwritestate < 0)
                    {
                        string accounterrorlogFilename = "user_accounterrorlog_" + dateString + ".txt";
                        string accounterrorlogFileFullpath = Path.Combine(dblogPath, accounterrorlogFilename);
                        DateTime currentTime = DateTime.Now;
                        string dataTime = currentTime.ToString();
                        string accountData = clientName + "/" + consumption + "/" + dataTime;
                        File.AppendAllText(accounterrorlogFileFullpath, accountData + Environment.NewLine);
                    }
                }
                else
                {
                    string costerrorlogFilename = "user_costerrorlog_" + dateString + ".txt";
                    string costerrorlogFileFullpath = Path.Combine(dblogPath, costerrorlogFilename);
                    string pricestring = "20";
                    DateTime currentTime = DateTime.Now;
                    string dataTime = currentTime.ToString();
                    string APPname = folderName;
                    string costData = clientName + "/" + inputFileName + "/" + durationstr + "/" + pricestring + "/" + APPname + "/" + dataTime;
                    File.AppendAllText(costerrorlogFileFullpath, costData + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                string msg = "#2016:txt文件写入错误，请尝试重新上传文件，或联系客服" + ex;
                APIerrormessage(msg, inputFileFullPath);
            }
            // Only multitranslate passes a non-empty path. The copy runs after billing, and a
            // billing error caught above does not prevent it.
            if (transtxtFullPath != "")
            {
                try
                {
                    textBox1.Text += transtxtFullPath;
                    textBox1.Text += Environment.NewLine;
                    // Waits 1 s before reading back the txt file, which was already closed when
                    // the using block ended.
                    System.Threading.Thread.Sleep(1000);
                    string[] txtlines = File.ReadAllLines(txtFullpath);
                    // The copy holds the written file's trimmed, capitalised lines, not the raw
                    // Result.
                    File.WriteAllLines(transtxtFullPath, txtlines);
                }
                catch (Exception ex)
                {
                    string msg = "#2017:transtxt文件写入错误，请尝试重新上传文件，或联系客服" + ex;
                    APIerrormessage(msg, inputFileFullPath);
                }
            }
        }
        // 将毫秒转换为小时、分钟、秒和毫秒，发送到srt中
        private static string FormatTime(int ms_time)
        {
            int ms = 0;
            int second = 0;
            int minute = 0;
            int hour = 0;
            int remainingMs = 0;
            int remainingSecond = 0;
            int remainingMinute = 0;
            // Worked example: 3723456 ms gives ms 456 and 3723 s; 3723 s gives second 3 and 62
            // min; 62 min gives minute 2 and 1 hour, so 01:02:03,456. Each step divides only when
            // the value reaches the next unit, so 59999 gives 00:00:59,999.
            if (ms_time < 1000)
            {
                ms = ms_time;
            }
            else
            {
                // DivRem returns the quotient, the whole seconds, and puts the remainder, the
                // milliseconds, in ms.
                remainingMs = Math.DivRem(ms_time, 1000, out ms);
            }

            if (remainingMs < 60)
            {
                second = remainingMs;
            }
            else
            {
                remainingSecond = Math.DivRem(remainingMs, 60, out second);
            }

            if (remainingSecond < 60)
            {
                minute = remainingSecond;
            }
            else
            {
                remainingMinute = Math.DivRem(remainingSecond, 60, out minute);
            }

            // 24 hours or more print as hour 00, because hour is set to 0 instead of carrying the
            // value. Example: 90000000 ms, 25 hours, gives 00:00:00,000.
            if (remainingMinute < 24)
            {
                hour = remainingMinute;
            }
            else
            {
                hour = 0;
            }
            // D3 and D2 pad with zeros to the SRT form hh:mm:ss,mmm, with a comma before the
            // milliseconds.
            string ms1 = ms.ToString("D3");
            string second1 = second.ToString("D2");
            string minute1 = minute.ToString("D2");
            string hour1 = hour.ToString("D2");
            string timeString = hour1 + ":" + minute1 + ":" + second1 + "," + ms1;

            return timeString;
        }
        // 结尾是不是标点符号
        private static bool IsLastCharacterPunctuation(string text)
        {
            // Only the ASCII marks . ! ? count. Full-width marks such as 。 do not, so text after a
            // Chinese full stop is not treated as a new sentence.
            string punctuation = ".!?";

            // An empty string, as for the first segment, returns false instead of indexing before
            // the start.
            if (text.Length == 0)
                return false;

            char lastChar = text[text.Length - 1];
            // string.Contains(char) tests whether the last character is one of the three marks.
            return punctuation.Contains(lastChar);
        }
        private static bool IsNextcharpunc(string text)
        {
            // Returns true if any character of the word is one of , . ! ? : - and not only its
            // last; well-known counts because of the hyphen.
            string nextcharpunc = ",.!?:-";
            for (int j = 0; j < nextcharpunc.Length; j++)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == nextcharpunc[j])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Appends a note to FtpFolder\&lt;app&gt;\returnsrt\&lt;client&gt;\&lt;name&gt;_error.txt,
        /// creating folders as needed, so repeated notes for one upload pile up in the same file.
        /// Example: C:\ftp\zh_subtitle\transfiles\client1\a_zh.wav gives
        /// C:\ftp\zh_subtitle\returnsrt\client1\a_zh_error.txt.
        /// </summary>
        private static void APIerrormessage(string msg, string inputFileFullPath)
        {
            // Works on the folder path, whose part 4 is the client folder under the usual
            // FtpFolder\<app>\transfiles\<client> layout.
            string inputFolder = Path.GetDirectoryName(inputFileFullPath).Replace('/', '\\');
            string srtsubPath0 = inputFolder.Split('\\')[0] + "\\";
            string srtsubPath1 = Path.Combine(srtsubPath0, inputFolder.Split('\\')[1]);
            string srtsubPath2 = Path.Combine(srtsubPath1, inputFolder.Split('\\')[2]);
            string returnsrtPath = Path.Combine(srtsubPath2, "returnsrt");
            if (!Directory.Exists(returnsrtPath))
            {
                Directory.CreateDirectory(returnsrtPath);
            }
            string returnsrtFolder = Path.Combine(returnsrtPath, inputFolder.Split('\\')[4]);
            if (!Directory.Exists(returnsrtFolder))
            {
                Directory.CreateDirectory(returnsrtFolder);
            }
            string inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            string errorFileName = inputFileName + "_error.txt";
            string errorFullpath = Path.Combine(returnsrtFolder, errorFileName);
            // AppendAllText creates the file on first use and adds one note per line.
            File.AppendAllText(errorFullpath, msg + Environment.NewLine);

        }

        /// <summary>
        /// Charges one upload: it rounds the duration to hours with two decimals, multiplies by 20,
        /// and inserts a user_cost row for the client's user_id. It returns the charge, or -1 when
        /// the client name has no user_info row or the insert changes no rows. There is no await
        /// inside, so the database work runs synchronously and the returned task is already
        /// complete.
        /// </summary>
        private async Task<double> Cost(string inputFileFullPath, string durationstr, string connStr)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            string inputFileName = Path.GetFileNameWithoutExtension(inputFileFullPath);
            string appName = inputFileFullPath.Split('\\')[2];
            // Parsed with the current culture, matching how the caller produced durationstr with
            // double.ToString.
            double durationDb = double.Parse(durationstr);
            double durHour = durationDb / 1000 / 60 / 60;
            // Example: 600000 ms is 0.1667 h, rounded to 0.17, so the charge is 0.17 × 20 = 3.4.
            // 10000 ms rounds to 0.00 and is charged 0.
            double durHourFormat = Math.Round(durHour, 2);
            int price = 20;
            double consumption = durHourFormat * price;
            string userid = "";
            // A new connection per call; the using block closes it on every return path, including
            // the returns inside.
            using (MySqlConnection conn = new MySqlConnection(connStr))
            {
                conn.Open();
                string query = "SELECT COUNT(*) FROM user_info WHERE user_name = @username";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@username", clientName);
                    // The count query only decides whether to run the second query. The user_id
                    // comes from the row reader, and if several rows share the name, the last one
                    // read wins.
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    if (count > 0)
                    {
                        string query1 = "SELECT * FROM user_info WHERE user_name = @username";
                        using (MySqlCommand cmd1 = new MySqlCommand(query1, conn))
                        {
                            cmd1.Parameters.AddWithValue("@UserName", clientName);

                            using (MySqlDataReader reader = cmd1.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = reader.GetInt32("user_id");
                                    userid = id.ToString();


                                }
                            }
                        }
                    }
                    else
                    {
                        // An unknown client only produces a message here; userid stays empty, and
                        // the method returns -1 below.
                        textBox1.Text += "查询数据库用户名不存在：" + clientName + Environment.NewLine;
                    }
                }
                if (userid != "")
                {
                    // cost_count stores the rounded hours, cost_price the rate and cost_consump
                    // the charge; cost_time is the local DateTime.Now.
                    string insertsql = "INSERT INTO user_cost (user_info_user_id, cost_prog,cost_count,cost_price,cost_consump,cost_time,cost_APP) VALUES (@value1, @value2,@value3,@value4,@value5,@value6,@value7)";
                    using (MySqlCommand cmd = new MySqlCommand(insertsql, conn))
                    {
                        int id = int.Parse(userid);
                        cmd.Parameters.AddWithValue("@value1", id);
                        cmd.Parameters.AddWithValue("@value2", inputFileName);
                        cmd.Parameters.AddWithValue("@value3", durHourFormat);
                        cmd.Parameters.AddWithValue("@value4", price);
                        cmd.Parameters.AddWithValue("@value5", consumption);
                        DateTime currentTime = DateTime.Now;
                        cmd.Parameters.AddWithValue("@value6", currentTime);
                        cmd.Parameters.AddWithValue("@value7", appName);

                        // ExecuteNonQuery returns the number of rows inserted, and 0 is treated as
                        // failure.
                        int result = cmd.ExecuteNonQuery();
                        if (result > 0)
                        {
                            return consumption;
                        }
                        else
                        {
                            textBox1.Text += "数据插入失败！" + clientName + Environment.NewLine;
                            return -1;
                        }
                    }
                }
                else
                {
                    textBox1.Text += "查询数据失败！" + clientName + Environment.NewLine;
                    return -1;
                }
            }
        }
        /// <summary>
        /// Adds a new user_account row based on the client's row with the latest account_time. It
        /// carries over saveToday, raises consumptionToday by this charge and lowers balanceToday
        /// by it. It returns 1 after the insert, or -1 if the client or a previous row is missing
        /// or the insert changes nothing; it never creates a client's first row.
        /// </summary>
        private async Task<double> Account(double consumption, string inputFileFullPath, string connStr)
        {
            string clientName = inputFileFullPath.Split('\\')[4];
            string userid = "";
            using (MySqlConnection conn = new MySqlConnection(connStr))
            {
                conn.Open();
                string query = "SELECT COUNT(*) FROM user_info WHERE user_name = @username";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@username", clientName);
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    if (count > 0)
                    {
                        string query1 = "SELECT * FROM user_info WHERE user_name = @username";
                        using (MySqlCommand cmd1 = new MySqlCommand(query1, conn))
                        {
                            cmd1.Parameters.AddWithValue("@UserName", clientName);

                            using (MySqlDataReader reader = cmd1.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = reader.GetInt32("user_id");
                                    userid = id.ToString();


                                }
                            }
                        }
                    }
                }

                // Unlike Cost, an unknown client here writes nothing to the text box before
                // returning -1.
                if (userid != "")
                {
                    int user_info_user_id = int.Parse(userid);
                    string presavestring = "";
                    string prebalancestring = "";
                    string preconsumptionstring = "";
                    // ORDER BY account_time DESC LIMIT 1 picks the newest row; if two rows share
                    // that time, the database decides which one is returned.
                    string query1 = "SELECT * FROM user_account WHERE  user_info_user_id = @userID ORDER BY account_time DESC LIMIT 1";
                    using (MySqlCommand cmd = new MySqlCommand(query1, conn))
                    {
                        cmd.Parameters.AddWithValue("@userID", user_info_user_id);

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Only the newest row is read. If the client has no account row yet,
                            // the three strings stay empty and the method returns -1 without
                            // inserting.
                            if (reader.Read())
                            {
                                DateTime lastTime = reader.GetDateTime("account_time");
                                presavestring = reader.GetString("saveToday");
                                prebalancestring = reader.GetString("balanceToday");
                                preconsumptionstring = reader.GetString("consumptionToday");

                            }
                        }
                    }
                    // saveNow is 0, so saveToday repeats the previous value and the balance
                    // changes only by the charge.
                    int saveNow = 0;
                    // An empty previous save value counts as 0, and int.Parse means a stored save
                    // value must be a whole number.
                    int presaveToday = presavestring != "" ? int.Parse(presavestring) : 0;
                    int saveToday = saveNow + presaveToday;
                    string saveTodaystring = saveToday.ToString();
                    // The non-short-circuit & evaluates all three comparisons, which gives the
                    // same result as && here. All three previous values must be present for a new
                    // row.
                    if (presavestring != "" & prebalancestring != "" & preconsumptionstring != "")
                    {

                        double consumptionPre = double.Parse(preconsumptionstring);
                        double consumptionNow = consumption;
                        double consumptionToday = consumptionPre + consumptionNow;
                        string consumptionTodaystring = consumptionToday.ToString();

                        double balancePre = double.Parse(prebalancestring);
                        // Example: previous balance 100, previous consumption 40 and a charge of
                        // 3.4 give a new row with balance 96.6 and consumption 43.4, save
                        // unchanged.
                        double balanceToday = balancePre + saveNow - consumptionNow;
                        string balanceTodaystring = balanceToday.ToString();
                        // The new amounts are stored as text, formatted in the current culture,
                        // together with the current local time.
                        string insertsql1 = "INSERT INTO user_account (user_info_user_id,saveToday,consumptionToday,balanceToday,account_time) VALUES (@value1, @value2,@value3,@value4,@value5)";
                        using (MySqlCommand cmd = new MySqlCommand(insertsql1, conn))
                        {
                            int id = int.Parse(userid);
                            cmd.Parameters.AddWithValue("@value1", id);
                            cmd.Parameters.AddWithValue("@value2", saveTodaystring);
                            cmd.Parameters.AddWithValue("@value3", consumptionTodaystring);
                            cmd.Parameters.AddWithValue("@value4", balanceTodaystring);
                            DateTime currentTime = DateTime.Now;
                            cmd.Parameters.AddWithValue("@value5", currentTime);


                            int result = cmd.ExecuteNonQuery();
                            if (result > 0)
                            {
                                return 1;
                            }
                            else
                            {
                                return -1;
                            }
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }

            }
        }
    }
}
