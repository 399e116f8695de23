/*
 * Calls private methods of Form1 directly through reflection, on the shared fixture's window
 * thread, feeding them made-up JSON, folders and file names. The tests cover timestamp formatting,
 * srt merging, line breaking of text, choosing the daily list and the logging of charges that
 * cannot be booked. Parse wraps sentences built by Sentence into a query response, passes it to
 * srtParse and reads back the srt written under the app's srt folder. Outputs go to client folders
 * named rules, stranger or noaccount rather than client1, and the charge test checks the database
 * through the fixture's Query.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using WinFormssever;
using Xunit;
using static Tests.WatchedForm;

namespace Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on, through the watched form's own methods, called on
    /// its window's thread: under Mono every form's awaits resume on the thread that made the first one.
    /// </summary>
    [Collection("watched")]
    public class RuleTests
    {
        private readonly WatchedForm watched;

        public RuleTests(WatchedForm watched)
        {
            this.watched = watched;
        }

        private object Call(string method, params object[] args)
        {
            // Finds the method by name among non-public instance and static members; for a static
            // method the form target is ignored. A missing name gives null and so a
            // NullReferenceException, and an exception inside the method arrives wrapped in
            // TargetInvocationException.
            MethodInfo form1Method = typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return watched.Form.Invoke(new Func<object>(() => form1Method.Invoke(watched.Form, args)));
        }

        /// <summary>A recognised sentence whose one word starts offset ms after the sentence.</summary>
        private static JObject Sentence(string text, int start, int end, int offset)
        {
            // Word offsets are relative to the sentence start, so the one word ends where the
            // sentence ends.
            return new JObject { ["FinalSentence"] = text, ["StartMs"] = start, ["EndMs"] = end, ["WordsNum"] = 1,
                ["Words"] = new JArray(new JObject { ["Word"] = text, ["OffsetStartMs"] = offset, ["OffsetEndMs"] = end - start }) };
        }

        private string[] Parse(string app, params JObject[] sentences)
        {
            var query = new JObject { ["Data"] = new JObject { ["Result"] = "", ["ResultDetail"] = new JArray(sentences) } };
            // The srt is read from the same app and client folders, with srt in place of
            // transfiles and the .wav name turned into .srt.
            Call("srtParse", query.ToString(), P(app, "transfiles", "rules", "merge.wav"));
            return File.ReadAllLines(P(app, "srt", "rules", "merge.srt"));
        }

        [Fact]
        public void FormatTimeWritesHoursMinutesSecondsAndMilliseconds()
        {
            // 3,723,456 ms is 1 h (3,600,000) + 2 min (120,000) + 3 s (3,000) + 456 ms.
            Assert.Equal("01:02:03,456", Call("FormatTime", 3723456));
        }

        [Fact]
        public void AStatusQueryTheServiceCannotAnswerEndsInNote2006()
        {
            // Passes 999999 as a ulong task id, a fresh empty temp file and a wav name under
            // rules; the note is then named unknown_error.txt.
            Call("autosrtResult", 999999UL, Path.GetTempFileName(), P("zh_subtitle", "transfiles", "rules", "unknown.wav"));
            Assert.StartsWith("#2006：", File.ReadAllText(P("zh_subtitle", "returnsrt", "rules", "unknown_error.txt")));
        }

        [Fact]
        public void DailyListIsMadeFromTheLatestEarlierListWhenYesterdaysIsMissing()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The older lists are written out of date order, so the expected copy of the march
            // list shows that the latest date wins, not the last written or first listed name; no
            // list for yesterday exists.
            File.WriteAllText(Path.Combine(folder, "filelist_2020-01-05.ini"), "january\n");
            File.WriteAllText(Path.Combine(folder, "filelist_2020-03-01.ini"), "march\n");
            File.WriteAllText(Path.Combine(folder, "filelist_2019-12-31.ini"), "december\n");
            Call("Initialtodayfilelist", folder);
            // Today's list is named from DateTime.Today in yyyy-MM-dd format and copied byte for
            // byte, newline included.
            Assert.Equal("march\n", File.ReadAllText(Path.Combine(folder, "filelist_" + DateTime.Today.ToString("yyyy-MM-dd") + ".ini")));
        }

        [Fact]
        public void ZhSubtitleJoinsTwoShortSentencesBeforeALongOneButNotAcrossAGap()
        {
            // The two short opening sentences become one cue from 80 to 1,800 ms, ahead of the
            // long third one, while the two short closing sentences stay separate cues.
            Assert.Equal(new[] { "1", "00:00:00,080 --> 00:00:01,800", "春天来了花开了", "", "2", "00:00:02,000 --> 00:00:03,000", "大家都出去玩了", "",
                "3", "00:00:04,000 --> 00:00:04,500", "好的", "", "4", "00:00:04,600 --> 00:00:05,000", "走吧", "" },
                Parse("zh_subtitle", Sentence("春天来了", 0, 1000, 100), Sentence("花开了", 1200, 1800, 100), Sentence("大家都出去玩了", 2000, 3000, 0),
                    Sentence("好的", 4000, 4500, 0), Sentence("走吧", 4600, 5000, 0)));
        }

        [Fact]
        public void ZhTranslateJoinsTwoSentencesUnderFourCharactersBeforeALongerOne()
        {
            // 你好， and 朋友 become one cue with the comma gone, and the full stop of the next cue is
            // dropped too.
            Assert.Equal(new[] { "1", "00:00:00,030 --> 00:00:02,000", "你好朋友", "", "2", "00:00:02,000 --> 00:00:03,000", "欢迎来到这里", "",
                "3", "00:00:03,000 --> 00:00:04,000", "谢谢", "" },
                Parse("zh_translate", Sentence("你好，", 0, 1000, 50), Sentence("朋友", 1000, 2000, 0), Sentence("欢迎来到这里。", 2000, 3000, 0),
                    Sentence("谢谢", 3000, 4000, 0)));
        }

        [Fact]
        public void TxtwriterBreaksLinesAfterSentenceMarksAndCapitalises()
        {
            string txt = Path.GetTempFileName();
            Call("Txtwriter", txt, "", "so. it costs 3.5 now! 好。 z", P("multilang_txt", "transfiles", "stranger", "rules.wav"), 60000, "stranger");
            // A break follows even the point inside 3.5, and each line's first letter is
            // capitalised; the 5 stays a digit.
            Assert.Equal(new[] { "So.", "It costs 3.", "5 now!", "好。", "Z" }, File.ReadAllLines(txt));
        }

        [Fact]
        public void ChargesOfAnUnknownClientAndOfAClientWithoutAccountRowAreLogged()
        {
            string day = DateTime.Today.ToString("yyyyMMdd");
            // noaccount gets a user_info row but no user_account row, while stranger gets neither.
            Query("INSERT INTO user_info (user_name) VALUES (@name)", "noaccount");
            Call("Txtwriter", Path.GetTempFileName(), "", "a", P("multilang_txt", "transfiles", "stranger", "lost.wav"), 754321, "stranger");
            Call("Txtwriter", Path.GetTempFileName(), "", "a", P("multilang_txt", "transfiles", "noaccount", "kept.wav"), 754321, "noaccount");
            // The logs are named by today's yyyyMMdd; stranger's line begins with client, file
            // name, milliseconds, price and app.
            Assert.Contains(File.ReadAllLines(P("dblog", "user_costerrorlog_" + day + ".txt")), line => line.StartsWith("stranger/lost/754321/20/multilang_txt/"));
            Assert.Contains(File.ReadAllLines(P("dblog", "user_accounterrorlog_" + day + ".txt")), line => line.StartsWith("noaccount/4.2/"));
            // noaccount's cost row is still saved; only the failed account update goes to the log,
            // with its 4.2.
            Assert.Equal(new[] { "kept|0.21|20|4.2|multilang_txt" }, Query(Charges, "noaccount"));
        }
    }
}
