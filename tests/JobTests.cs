/*
 * Checks what the watched form produced for each seeded upload once the shared fixture's scan has
 * finished: the daily claim list, the requests in the log, saved query results, the txt and srt
 * outputs of each app folder, charges and account rows, and error notes. Most tests only read
 * results already on disk, in the database or in the log box. The watch test also clicks the
 * button to stop and restart the scan. Lines and Srt build the actual and expected line arrays,
 * while Click and the fixture's Log property reach the form on its own thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.WatchedForm;

namespace Tests
{
    /// <summary>One test a job, on what the watched form made of the uploads.</summary>
    [Collection("watched")]
    public class JobTests
    {
        /// <summary>
        /// The five Chinese transcript lines joined by single spaces, which the tests expect as the
        /// saved Result and as each zh txt output.
        /// </summary>
        private const string Txt = "你好，世界。 今天 天气 很好 我们去公园散步吧。";
        private readonly WatchedForm watched;

        /// <summary>
        /// xUnit passes in the one fixture of the watched collection, so every test sees the same
        /// form and outputs.
        /// </summary>
        public JobTests(WatchedForm watched)
        {
            this.watched = watched;
        }

        private static string[] Lines(params string[] parts)
        {
            // Throws if the output was never written, which fails the test.
            return File.ReadAllLines(P(parts));
        }

        /// <summary>The lines of an SRT file, from each cue's time and text in turn.</summary>
        private static string[] Srt(params string[] cues)
        {
            var lines = new List<string>();
            for (int i = 0; i < cues.Length; i += 2)
            {
                // Each cue pair yields four lines, numbered from 1: Srt("t1","x1","t2","x2") gives
                // 1, t1, x1, blank, 2, t2, x2, blank; an odd argument count throws at cues[i + 1].
                lines.AddRange(new[] { (i / 2 + 1).ToString(), cues[i], cues[i + 1], "" });
            }
            return lines.ToArray();
        }

        [Fact]
        public void StartShowsLogBoxAndWatchButtonThatTurnsToWatching()
        {
            // These were captured by the fixture around its one click, because the button's text
            // changes later when other tests click it.
            Assert.Equal("音频转写srt", watched.TitleShown);
            Assert.True(watched.LogBoxShown);
            Assert.Equal("watch", watched.ButtonBefore);
            Assert.Equal("Watching", watched.ButtonAfter);
        }

        /// <summary>Clicks the "watch" button on the window's thread and returns its new text.</summary>
        private string Click()
        {
            // The button belongs to the fixture's UI thread, so the click and the read of its new
            // text run there through Invoke, which blocks until they return.
            return (string)watched.Form.Invoke(new Func<string>(() =>
            {
                var button = (Button)watched.Form.Controls["button1"];
                button.PerformClick();
                return button.Text;
            }));
        }

        [Fact]
        public void WatchClaimsEachNewUploadInTodaysListMadeFromYesterdays()
        {
            // Named by the fixture's Day, so the list is still found if the run crosses midnight.
            string today = P("filelist", "autosrt", "filelist_" + watched.Day.ToString("yyyy-MM-dd") + ".ini");
            string[] list = File.ReadAllLines(today);
            var claimed = new[] { "zh_subtitle\\transfiles\\client1\\a_zh", "zh_subtitle\\transfiles\\client1\\g_en", "zh_subtitle\\transfiles\\client1\\h_zh",
                "zh_subtitle\\transfiles\\client1\\i_zh", "zh_subtitle\\transfiles\\client1\\done_zh", "zh_translate\\transfiles\\client1\\b_zh",
                "multilang_zh\\transfiles\\client1\\c", "multilang_subtitle\\transfiles\\client1\\d", "multilang_txt\\transfiles\\client1\\talk e_multilang",
                "multitranslate\\transfiles\\client1\\f_multilang" };
            Assert.Equal(Yesterday, list[0]);
            // Both sides are sorted, so only membership counts and not claim order; the error
            // cases g_en, h_zh and i_zh and the already answered done_zh are claimed too.
            Assert.Equal(claimed.Select(path => P(path + ".wav")).OrderBy(path => path), list.Skip(1).OrderBy(path => path));
            // old_zh is only in yesterday's list, and no query result exists for it, so an upload
            // already listed is not sent again.
            Assert.False(File.Exists(P("zh_subtitle", "transfiles", "client1", "query", "old_zh.txt")));

            // The second click stops the scan and the third starts it again.
            string later = P("zh_subtitle", "transfiles", "client1", "later_en.wav");
            // The fixture's click started the scan; this one stops it, and the button reads
            // Watcher.
            Assert.Equal("Watcher", Click());
            File.Copy(P("zh_subtitle", "transfiles", "client1", "g_en.wav"), later);
            // After 65 s the stopped scan must still not have listed the new copy.
            Thread.Sleep(65000);
            Assert.DoesNotContain(later, File.ReadAllLines(today));
            Assert.Equal("Watching", Click());
            // After the restart, poll up to 20 times every 500 ms, 10 s in all, for the copy to be
            // claimed.
            for (int s = 0; s < 20 && !File.ReadAllLines(today).Contains(later); s++)
            {
                Thread.Sleep(500);
            }
            Assert.Contains(later, File.ReadAllLines(today));
        }

        [Fact]
        public void RequestSendsThePublicUrlAndSkipsAnUploadWithASavedResult()
        {
            // The log must show ServerUrl followed by the path under the FTP root with '/'
            // separators; the space in talk e_multilang is sent as %20.
            Assert.Contains(ConfigurationManager.AppSettings["ServerUrl"] + "/zh_subtitle/transfiles/client1/a_zh.wav", watched.Log);
            Assert.Contains(ConfigurationManager.AppSettings["ServerUrl"] + "/multilang_txt/transfiles/client1/talk%20e_multilang.wav", watched.Log);
            // done_zh already had a query file, so that file stays as written and no txt output
            // appears for it.
            Assert.Equal("done", File.ReadAllText(P("zh_subtitle", "transfiles", "client1", "query", "done_zh.txt")));
            Assert.False(File.Exists(P("zh_subtitle", "txt", "client1", "done_zh.txt")));
        }

        [Fact]
        public void ResultIsSavedAndAFailedTaskIsSentThreeTimes()
        {
            // The saved query file keeps the whole response; its Data holds the status, the joined
            // text and one detail entry per transcript line, five here.
            JToken data = JObject.Parse(File.ReadAllText(P("zh_subtitle", "transfiles", "client1", "query", "a_zh.txt")))["Data"];
            Assert.Equal("success", (string)data["StatusStr"]);
            Assert.Equal(Txt, (string)data["Result"]);
            Assert.Equal(5, data["ResultDetail"].Count());
            // Multiline anchors count log lines that are exactly failed, allowing a trailing
            // carriage return; the test expects three such lines from i_zh, whose WAV holds only
            // text, and no query file for it.
            Assert.Equal(3, Regex.Matches(watched.Log, @"^failed\r?$", RegexOptions.Multiline).Count);
            Assert.False(File.Exists(P("zh_subtitle", "transfiles", "client1", "query", "i_zh.txt")));
        }

        [Fact]
        public void ZhSubtitleWritesTxtSrtWithSpacesAndPunctuatedSrt()
        {
            Assert.Equal(new[] { Txt }, Lines("zh_subtitle", "txt", "client1", "a_zh.txt"));
            // The 754,321 ms fall into fifths of 150,864.2 ms, so the boundaries after three and
            // four sentences land at 452,592 and 603,456 ms, written 07:32,592 and 10:03,456.
            Assert.Equal(Srt("00:00:00,000 --> 00:07:32,592", "你好  世界  今天天气", "00:07:32,592 --> 00:10:03,456", "很好",
                "00:10:03,456 --> 00:12:34,321", "我们去公园散步吧"), Lines("zh_subtitle", "srt", "client1", "a_zh.srt"));
            // The plain srt shows spaces where the sentence marks stood, and srtwithpunc keeps the
            // marks.
            Assert.Equal(Srt("00:00:00,000 --> 00:07:32,592", "你好，世界。今天天气", "00:07:32,592 --> 00:10:03,456", "很好",
                "00:10:03,456 --> 00:12:34,321", "我们去公园散步吧。"), Lines("zh_subtitle", "srtwithpunc", "client1", "a_zh_punc.srt"));
        }

        [Fact]
        public void ZhTranslateWritesTxtSrtWithoutPunctuationAndMirrorSrt()
        {
            Assert.Equal(new[] { Txt }, Lines("zh_translate", "txt", "client1", "b_zh.txt"));
            // Sixty seconds over five sentences gives 12 s each: the first cue holds one sentence
            // and the second joins three, from 12 to 48 s.
            Assert.Equal(Srt("00:00:00,000 --> 00:00:12,000", "你好世界", "00:00:12,000 --> 00:00:48,000", "今天天气很好",
                "00:00:48,000 --> 00:01:00,000", "我们去公园散步吧"), Lines("zh_translate", "srt", "client1", "b_zh.srt"));
            // Here the srtwithpunc file has the same name as the plain srt, with no _punc suffix,
            // and it keeps the marks that the plain one drops.
            Assert.Equal(Srt("00:00:00,000 --> 00:00:12,000", "你好，世界。", "00:00:12,000 --> 00:00:48,000", "今天天气很好",
                "00:00:48,000 --> 00:01:00,000", "我们去公园散步吧。"), Lines("zh_translate", "srtwithpunc", "client1", "b_zh.srt"));
        }

        [Fact]
        public void MultilangSubtitleLaysOutJoinedSplitAndLongSentences()
        {
            // The first two transcript lines share one cue, and the long third line is split at
            // its comma into two cues; both srt files must match these lines exactly.
            string[] cues = Srt("00:00:00,000 --> 00:00:08,000", "so we walked to the river,and it was cold.",
                "00:00:08,000 --> 00:00:17,600", "The water moved slowly under the old stone bridge near our town,",
                "00:00:17,600 --> 00:00:24,000", "where people like to walk every morning again.",
                "00:00:24,000 --> 00:00:37,600", "we stood there for a long while and watched the small birds fly over the water below.",
                "00:00:37,600 --> 00:00:49,600", "Then we walked back along the quiet road past the farm and the old mill",
                "00:00:49,600 --> 00:01:00,000", "until the sun went down behind the hills and it got dark outside.");
            // The txt puts a space after the comma and keeps the lowercase sentence starts that
            // the cues capitalise.
            Assert.StartsWith("so we walked to the river, and it was cold. the water", Lines("multilang_subtitle", "txt", "client1", "d.txt")[0]);
            Assert.Equal(cues, Lines("multilang_subtitle", "srt", "client1", "d.srt"));
            Assert.Equal(cues, Lines("multilang_subtitle", "srtwithpunc", "client1", "d_punc.srt"));
        }

        [Fact]
        public void MultilangZhWritesTxtMirrorSrtAndSrt()
        {
            string[] cues = Srt("00:00:00,000 --> 00:00:15,000", "good morning everyone.", "00:00:15,000 --> 00:00:40,000", "We begin the lesson now.",
                "00:00:40,000 --> 00:01:00,000", "Please sit down here.");
            // The txt is one lowercase line of all sentences, while both srt files give each
            // sentence its own cue and capitalise every one after the first.
            Assert.Equal(new[] { "good morning everyone. we begin the lesson now. please sit down here." }, Lines("multilang_zh", "txt", "client1", "c.txt"));
            Assert.Equal(cues, Lines("multilang_zh", "srtwithpunc", "client1", "c.srt"));
            Assert.Equal(cues, Lines("multilang_zh", "srt", "client1", "c.srt"));
        }

        [Fact]
        public void MultilangTxtWritesOneSentenceALine()
        {
            // Each sentence gets its own line with its first letter capitalised; the trailing ok
            // has no mark and stays lowercase.
            Assert.Equal(new[] { "Hello there.", "How are you?", "ok" }, Lines("multilang_txt", "txt", "client1", "talk e_multilang.txt"));
        }

        [Fact]
        public void MultitranslateWritesTxtAndItsTranstxtCopy()
        {
            Assert.Equal(new[] { "Hello there.", "How are you?", "ok" }, Lines("multitranslate", "txt", "client1", "f_multilang.txt"));
            // The transtxt copy must match the txt line for line.
            Assert.Equal(new[] { "Hello there.", "How are you?", "ok" }, Lines("multitranslate", "transtxt", "client1", "f_multilang.txt"));
        }

        /// <summary>754,321 ms is 0.21 h, charged 4.2; 3.5 and 100 with 4.2 give 7.7 and 95.8; 60,000 ms is charged 0.4.</summary>
        [Fact]
        public void BillingChargesRoundedHoursAndCarriesAccountTotalsOn()
        {
            // Rows come in cost_time order, so they also fix the order in which the six answered
            // uploads were charged; the error and skipped uploads add no rows.
            Assert.Equal(new[] { "a_zh|0.21|20|4.2|zh_subtitle", "b_zh|0.02|20|0.4|zh_translate", "c|0.02|20|0.4|multilang_zh",
                "d|0.02|20|0.4|multilang_subtitle", "talk e_multilang|0.02|20|0.4|multilang_txt", "f_multilang|0.02|20|0.4|multitranslate" },
                Query(Charges, "client1"));
            // Each account row adds the charge to consumptionToday and takes it from balanceToday,
            // and saveToday stays 0; five further charges of 0.4 carry 7.7 and 95.8 on to 9.7 and
            // 93.8.
            Assert.Equal(new[] { "0|3.5|100", "0|7.7|95.8", "0|8.1|95.4", "0|8.5|95", "0|8.9|94.6", "0|9.3|94.2", "0|9.7|93.8" },
                Query("SELECT saveToday, consumptionToday, balanceToday FROM user_account JOIN user_info ON user_id = user_info_user_id "
                    + "WHERE user_name = @name ORDER BY account_time", "client1"));
        }

        [Fact]
        public void ErrorNotesTellUnknownSuffixEmptyFileAndThirdFailure()
        {
            // Each failing upload leaves a note named after it with _error.txt under returnsrt:
            // g_en for its _en suffix, h_zh for its empty WAV, and i_zh after its third failed
            // send.
            Assert.Equal(new[] { "#2001：srt转写请求错误，尝试重新上传文件，或联系客服" }, Lines("zh_subtitle", "returnsrt", "client1", "g_en_error.txt"));
            Assert.Equal(new[] { "#2002：音频文件读取请求错误，请检查上传文件是否符合APP要求，尝试重新上传文件，或联系客服" },
                Lines("zh_subtitle", "returnsrt", "client1", "h_zh_error.txt"));
            Assert.Equal(new[] { "#2005：srt转写结果查询错误，请检查上传文件，或联系客服" }, Lines("zh_subtitle", "returnsrt", "client1", "i_zh_error.txt"));
        }
    }
}
