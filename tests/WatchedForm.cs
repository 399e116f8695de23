/*
 * Builds, once, everything that every test in the watched collection reads. It clears the FTP root
 * and writes client1's uploads with their transcripts, yesterday's claim list and the client's
 * user and account rows. It then starts Form1 on its own STA thread, clicks watch, and blocks
 * until the scan has charged six uploads and written the last error note. Afterwards tests reach
 * the form only through Invoke. P builds every path under the root, and Query runs every SQL
 * statement against the configured database. Parallel tests are switched off for the whole
 * assembly, so no two tests touch the shared folders and rows at once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using WinFormssever;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Binds one WatchedForm to every class in the watched collection: xUnit builds it before the
    /// first such test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("watched")]
    public class WatchedCollection : ICollectionFixture<WatchedForm>
    {
    }

    /// <summary>
    /// Uploads, each with its transcript, under the tests' FTP root, then a shown Form1, as the
    /// program starts it, whose "watch" button has been clicked once; waits until the scan has
    /// carried every upload through.
    /// </summary>
    public sealed class WatchedForm : IDisposable
    {
        /// <summary>
        /// Read from the app's configuration; every test path starts here.
        /// </summary>
        public static readonly string Root = ConfigurationManager.AppSettings["FtpFolder"];
        /// <summary>
        /// Five lines, which the job tests see as five result sentences.
        /// </summary>
        public const string Chinese = "你好，世界。\n今天\n天气\n很好\n我们去公园散步吧。";
        public const string English = "hello there. how are you? ok";
        /// <summary>
        /// The one entry of yesterday's list: a real upload that must not be claimed again.
        /// </summary>
        public static readonly string Yesterday = P("zh_subtitle", "transfiles", "client1", "old_zh.wav");

        /// <summary>
        /// One row per charge of the named user, in time order: file name, hours, price, amount and
        /// app.
        /// </summary>
        public const string Charges = "SELECT cost_prog, cost_count, cost_price, cost_consump, cost_APP FROM user_cost "
            + "JOIN user_info ON user_id = user_info_user_id WHERE user_name = @name ORDER BY cost_time";

        /// <summary>
        /// Captured once, so today's list is looked up under the day the scan started.
        /// </summary>
        public readonly DateTime Day = DateTime.Today;
        public Form1 Form;
        public string TitleShown, ButtonBefore, ButtonAfter;
        public bool LogBoxShown;

        public WatchedForm()
        {
            foreach (string folder in Directory.GetDirectories(Root))
            {
                // Only folders are removed, with their contents; files lying directly in the root
                // stay.
                Directory.Delete(folder, true);
            }
            foreach (string app in new[] { "zh_subtitle", "zh_translate", "multilang_zh", "multilang_subtitle", "multitranslate", "multilang_txt" })
            {
                Directory.CreateDirectory(P(app, "transfiles", "client1"));
            }
            // 754,321 data bytes at 1,000 bytes a second give 754,321 ms of audio, where the
            // zh_subtitle cues end.
            Upload("zh_subtitle", "a_zh", 754321, Chinese);
            Upload("zh_translate", "b_zh", 60000, Chinese);
            Upload("multilang_zh", "c", 60000, "good morning everyone.\nwe begin the lesson now.\nplease sit down here.");
            Upload("multilang_subtitle", "d", 60000, "so we walked to the river,\nand it was cold.\n"
                + "the water moved slowly under the old stone bridge near our town, where people like to walk every morning again.\n"
                + "we stood there for a long while and watched the small birds fly over the water below. then we walked back along"
                + " the quiet road past the farm and the old mill until the sun went down behind the hills and it got dark outside.");
            Upload("multilang_txt", "talk e_multilang", 60000, English);
            Upload("multitranslate", "f_multilang", 60000, English);
            // g_en carries the _en suffix, h_zh is an empty WAV, and i_zh is a WAV path holding
            // plain text; each ends in an error note.
            Upload("zh_subtitle", "g_en", 60000, Chinese);
            Upload("zh_subtitle", "h_zh", -1, Chinese);
            File.WriteAllText(P("zh_subtitle", "transfiles", "client1", "i_zh.wav"), "no audio");
            Upload("zh_subtitle", "done_zh", 60000, Chinese);
            Directory.CreateDirectory(P("zh_subtitle", "transfiles", "client1", "query"));
            // done_zh gets a query file in advance, so the scan treats it as already answered.
            File.WriteAllText(P("zh_subtitle", "transfiles", "client1", "query", "done_zh.txt"), "done");
            Upload("zh_subtitle", "old_zh", 60000, Chinese);
            Directory.CreateDirectory(P("filelist", "autosrt"));
            // Yesterday's list, named by the day before Day, holds only the old_zh path on one
            // line.
            File.WriteAllText(P("filelist", "autosrt", "filelist_" + Day.AddDays(-1).ToString("yyyy-MM-dd") + ".ini"), Yesterday + Environment.NewLine);
            Query("INSERT INTO user_info (user_name) VALUES (@name)", "client1");
            // The starting account row (saved 0, consumed 3.5, balance 100), from which the
            // billing test's running totals build up.
            Query("INSERT INTO user_account (user_info_user_id, saveToday, consumptionToday, balanceToday, account_time) "
                + "SELECT user_id, '0', '3.5', '100', NOW() FROM user_info WHERE user_name = @name", "client1");

            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new Form1();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            // The form runs its own message loop on a background STA thread, so this thread stays
            // free to poll, and that loop does not keep the test process alive.
            ui.IsBackground = true;
            ui.Start();
            // Fails the fixture if the form has not been shown within a minute.
            Assert.True(shown.Wait(TimeSpan.FromMinutes(1)));
            // Reads the title, log box and button and clicks it, all on the UI thread, capturing
            // the button text before and after for the start test.
            Form.Invoke(new Action(() =>
            {
                TitleShown = Form.Text;
                LogBoxShown = Form.Controls["textBox1"] is TextBox box && box.Visible;
                var button = (Button)Form.Controls["button1"];
                ButtonBefore = button.Text;
                button.PerformClick();
                ButtonAfter = button.Text;
            }));
            // Done when all six files are charged and the file that is no WAV has failed three times.
            string lastNote = P("zh_subtitle", "returnsrt", "client1", "i_zh_error.txt");
            // Polls once a second for up to 600 s; on timeout it goes on anyway, and the tests
            // then fail on missing outputs.
            for (int s = 0; s < 600 && !(Query(Charges, "client1").Count == 6 && File.Exists(lastNote)); s++)
            {
                Thread.Sleep(1000);
            }
            // A further 3 s lets writes that follow the last charge and note finish before the
            // tests read them.
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Read on the UI thread at each access, so it includes lines logged after the fixture
        /// finished.
        /// </summary>
        public string Log => (string)Form.Invoke(new Func<string>(() => Form.Controls["textBox1"].Text));

        public void Dispose()
        {
            // Closing on the UI thread ends Application.Run there, letting the background thread
            // exit.
            Form.Invoke(new Action(Form.Close));
        }

        /// <summary>A path under the tests' FTP root.</summary>
        public static string P(params string[] parts)
        {
            // Joins with backslashes: P("a","b") under root R gives R\a\b.
            return Root + "\\" + string.Join("\\", parts);
        }

        /// <summary>An upload of client1: a WAV of 1,000 bytes a second (dataBytes of -1: an empty file) and its transcript.</summary>
        private static void Upload(string app, string name, int dataBytes, string transcript)
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(P(app, "transfiles", "client1", name + ".txt"), transcript, new UTF8Encoding(false));
            using (var wav = new BinaryWriter(File.Create(P(app, "transfiles", "client1", name + ".wav"))))
            {
                if (dataBytes < 0)
                {
                    // Returning here still closes the created file through the using block,
                    // leaving it empty.
                    return;
                }
                wav.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after these eight bytes: 36 header bytes plus
                // the data.
                wav.Write(36 + dataBytes);
                wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // A 16-byte PCM format block: format 1, one channel, 1,000 samples and 1,000 bytes
                // a second, 1-byte blocks of 8 bits, so dataBytes equals the length in
                // milliseconds.
                wav.Write(16);
                wav.Write((short)1);
                wav.Write((short)1);
                wav.Write(1000);
                wav.Write(1000);
                wav.Write((short)1);
                wav.Write((short)8);
                wav.Write(Encoding.ASCII.GetBytes("data"));
                wav.Write(dataBytes);
                wav.Write(new byte[dataBytes]);
            }
        }

        /// <summary>Runs the SQL with @name; each row it reads as its fields joined by '|'.</summary>
        public static List<string> Query(string sql, string name)
        {
            var rows = new List<string>();
            using (var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["usersql"].ConnectionString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                // The name always goes in as @name, so one helper serves inserts and selects; an
                // insert reads no rows and returns an empty list.
                cmd.Parameters.AddWithValue("@name", name);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var fields = new string[reader.FieldCount];
                        for (int i = 0; i < fields.Length; i++)
                        {
                            // Invariant culture keeps decimals such as 4.2 with a point, whatever
                            // the machine's locale.
                            fields[i] = Convert.ToString(reader[i], CultureInfo.InvariantCulture);
                        }
                        rows.Add(string.Join("|", fields));
                    }
                }
            }
            return rows;
        }
    }
}
