/*
 * Xunit tests that drive Frm_BackupDB only through its controls: each test opens the form, edits
 * text boxes and clicks buttons by control name, then checks the log text box, its colour and the
 * files on disk. The install path comes from InstallPath values under HKLM, which tests overwrite
 * and then put back in finally blocks. Database state is seeded and checked through the mysql
 * command-line client. Restore answers the modal dialogs with a polling timer. All tests share the
 * registry and the database, so a test that fails midway can leave state for the next one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using lanrirex;
using Xunit;

namespace lanrirex.Tests
{
    /// <summary>
    /// 通过窗口自身的控件驱动 Frm_BackupDB；需要 stubs/edoc-setup 装好的替身安装、stubs 在 PATH 上、MONO_IOMAP=all 和显示器
    /// </summary>
    public class Frm_BackupDBTests
    {
        #region 打开窗口与备份路径

        [Fact]
        public void Open_ShowsBackupFolderBesideInstall_Wow6432NodeFirst()
        {
            // Null means the key was absent, and SetInstallKey then deletes the key again in
            // finally.
            string original = InstallKey(@"SOFTWARE\edoc");
            try
            {
                SetInstallKey(@"SOFTWARE\edoc", @"\x\edoc");
                using (Frm_BackupDB form = Open())
                {
                    // The backup folder is a sibling of the install folder: \x\edoc becomes
                    // \x\edoc_data\backup\db.
                    Assert.Equal(@"\x\edoc_data\backup\db", Ctl(form, "TxtBox_BackupPath").Text);
                    Assert.Contains("初始化完成", Ctl(form, "TxtBox_Log").Text);
                }
                // With both keys set, the WOW6432Node value wins: \y\edoc is used even though
                // \x\edoc is still present.
                SetInstallKey(@"SOFTWARE\WOW6432Node\edoc", @"\y\edoc");
                using (Frm_BackupDB form = Open())
                {
                    Assert.Equal(@"\y\edoc_data\backup\db", Ctl(form, "TxtBox_BackupPath").Text);
                }
            }
            finally
            {
                // The WOW6432Node key is always deleted, so it cannot shadow the plain key in
                // later tests.
                SetInstallKey(@"SOFTWARE\WOW6432Node\edoc", null);
                SetInstallKey(@"SOFTWARE\edoc", original);
            }
        }

        [Fact]
        public void Open_NotInstalled_EditMode_BackupFailsWithoutFile()
        {
            string original = InstallKey(@"SOFTWARE\edoc");
            string folder = TempFolder();
            try
            {
                // With no key, the form cannot find an install path, so it opens in edit mode with
                // a red log and a writable path box.
                SetInstallKey(@"SOFTWARE\edoc", null);
                using (Frm_BackupDB form = Open())
                {
                    TextBox log = (TextBox)Ctl(form, "TxtBox_Log");
                    TextBox path = (TextBox)Ctl(form, "TxtBox_BackupPath");
                    Assert.Contains("程序安装路径获取失败！", log.Text);
                    Assert.Equal(Color.Red, log.ForeColor);
                    Assert.False(path.ReadOnly);
                    Assert.Equal("保存路径", Ctl(form, "Btn_CustomPath").Text);

                    path.Text = folder;
                    // In edit mode the click saves the typed folder. The backup then fails at
                    // starting the database service.
                    Click(form, "Btn_CustomPath");
                    Click(form, "Btn_BackupStart");
                    Assert.Contains("数据库服务启动失败！", log.Text);
                    // The folder may never be created; either way, no file may appear in it.
                    Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
                }
            }
            finally
            {
                SetInstallKey(@"SOFTWARE\edoc", original);
            }
        }

        [Fact]
        public void CustomPath_NextBackupGoesThere_EmptyIsReported()
        {
            string folder = TempFolder();
            using (Frm_BackupDB form = Open())
            {
                TextBox path = (TextBox)Ctl(form, "TxtBox_BackupPath");
                // 保存空路径后备份：报错，且不挡住下一次备份
                Click(form, "Btn_CustomPath");
                // The first click switched the box to edit mode; clearing the box and clicking
                // again saves an empty path.
                path.Text = "";
                Click(form, "Btn_CustomPath");
                Click(form, "Btn_BackupStart");
                Assert.Contains("备份路径无效！", Ctl(form, "TxtBox_Log").Text);

                // The button toggles between modes. In edit mode it reads 保存路径 and the box is
                // writable; after saving it reads 手动填写 and the box is read-only.
                Click(form, "Btn_CustomPath");
                Assert.Equal("保存路径", Ctl(form, "Btn_CustomPath").Text);
                Assert.False(path.ReadOnly);
                path.Text = folder;
                Click(form, "Btn_CustomPath");
                Assert.Equal("手动填写", Ctl(form, "Btn_CustomPath").Text);
                Assert.True(path.ReadOnly);

                Click(form, "Btn_BackupStart");
                // TempFolder never creates the folder, so exactly one edoc_*.sql file shows that
                // the backup created it and wrote the dump there.
                Assert.Single(Directory.GetFiles(folder, "edoc_*.sql"));
            }
        }

        #endregion

        #region 备份与还原

        [Fact]
        public void Backup_WritesDatedDumpWithRows()
        {
            Sql(TwoRows);
            // 服务停止时，开始备份先启动它
            Run("mysqladmin", Server + " shutdown");
            using (Frm_BackupDB form = Open())
            {
                // The server was shut down above, so this succeeds only if starting the backup
                // brings the server back up.
                string file = BackupNow(form);
                string dump = File.ReadAllText(file);
                Assert.Contains("(1,'甲')", dump);
                Assert.Contains("(2,'乙')", dump);
                Assert.Equal(Color.Green, Ctl(form, "TxtBox_Log").ForeColor);
            }
        }

        [Fact]
        public void Restore_LoadsChosenFile_UpdateOnce_NoKeepsData()
        {
            // The data folder is built from the install path with forward slashes: \x\edoc gives
            // /x/edoc/mysql-5.7-winx64/data/.
            string data = InstallKey(@"SOFTWARE\edoc").Replace('\\', '/') + "/mysql-5.7-winx64/data/";
            Sql("DROP TABLE IF EXISTS upd; " + TwoRows);
            // Removing updated.txt arms the one-time update, so update.sql should run on the next
            // restore and leave updated.txt behind.
            File.Delete(data + "updated.txt");
            File.WriteAllText(data + "update.sql", "CREATE TABLE IF NOT EXISTS upd(x INT); INSERT INTO upd VALUES (1);");
            try
            {
                using (Frm_BackupDB form = Open())
                {
                    string file = BackupNow(form);

                    // The row is changed after the backup, so the restore must undo the change.
                    Sql("UPDATE t SET name='改' WHERE id=1");
                    Restore(form, file, "Yes");
                    Assert.Contains("数据库还原成功！", Ctl(form, "TxtBox_Log").Text);
                    Assert.Equal("甲", Sql("SELECT name FROM t WHERE id=1"));
                    // The dump was taken before upd existed, so this row can only come from
                    // update.sql.
                    Assert.Equal("1", Sql("SELECT COUNT(*) FROM upd"));
                    Assert.True(File.Exists(data + "updated.txt"));

                    // updated.txt now exists, so update.sql must not run again; a rerun would make
                    // the count 2.
                    Restore(form, file, "Yes");
                    Assert.Equal("1", Sql("SELECT COUNT(*) FROM upd"));

                    Sql("UPDATE t SET name='改' WHERE id=1");
                    // Answering No in the confirmation box leaves the database as it is, so the
                    // edit survives.
                    Restore(form, file, "No");
                    Assert.Equal("改", Sql("SELECT name FROM t WHERE id=1"));
                }
            }
            finally
            {
                File.Delete(data + "update.sql");
                File.Delete(data + "updated.txt");
            }
        }

        #endregion

        #region 辅助

        /// <summary>
        /// Connection options shared by the mysql and mysqladmin calls: loopback address, port
        /// 3307, root user.
        /// </summary>
        private const string Server = "-h127.0.0.1 -P3307 -uroot -pYOUR_DB_PASSWORD";

        private const string TwoRows = "DROP TABLE IF EXISTS t; CREATE TABLE t(id INT PRIMARY KEY, name VARCHAR(20));" +
                                       " INSERT INTO t VALUES (1,'甲'),(2,'乙');";

        /// <summary>
        /// DoEvents drains queued window messages before the caller inspects any control.
        /// </summary>
        private static Frm_BackupDB Open()
        {
            Frm_BackupDB form = new Frm_BackupDB();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static Control Ctl(Form form, string name)
        {
            // The indexer searches only top-level controls and returns null for a name it does not
            // find.
            return form.Controls[name];
        }

        private static void Click(Form form, string name)
        {
            ((Button)Ctl(form, name)).PerformClick();
        }

        /// <summary>
        /// 点击开始备份，返回日志中给出的备份文件（须是本次写出的）
        /// </summary>
        private static string BackupNow(Form form)
        {
            // The one-second margin lets a file written just now pass, even when file timestamps
            // are coarser than the clock.
            DateTime start = DateTime.Now.AddSeconds(-1);
            Click(form, "Btn_BackupStart");
            // The log is read right after the click, so the backup must finish within the click
            // itself.
            string log = Ctl(form, "TxtBox_Log").Text;
            Assert.Contains("数据库已备份完成！路径：", log);
            // Everything after the marker is taken as the path, and +3 skips the three-character
            // marker: a log ending 路径：C:\b\edoc_1.sql gives C:/b/edoc_1.sql.
            string file = log.Substring(log.IndexOf("路径：") + 3).Replace('\\', '/');
            Assert.StartsWith("edoc_", Path.GetFileName(file));
            Assert.True(File.GetLastWriteTime(file) >= start);
            return file;
        }

        /// <summary>
        /// 点击还原备份，在文件对话框中选 file，在确认框中按 answer
        /// </summary>
        private static void Restore(Form form, string file, string answer)
        {
            // This WinForms timer ticks on the UI thread while the modal dialogs pump messages, so
            // its handler can reach those dialogs.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Every open form except the main one is treated as a dialog. ToList takes a copy
                // because a click can close forms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    Control[] all = dialog.Controls.Cast<Control>().ToArray();
                    // An editable combo box marks the file dialog: the file name is typed there
                    // and Open is pressed. Any other dialog gets the button whose text equals
                    // answer.
                    ComboBox name = all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null)
                    {
                        name.Text = file;
                    }
                    Button button = all.OfType<Button>().FirstOrDefault(b => b.Text == (name != null ? "Open" : answer));
                    if (button != null)
                    {
                        button.PerformClick();
                    }
                }
            };
            timer.Start();
            try
            {
                // The click returns only after the restore and all its dialogs have finished, with
                // the timer answering them in the meantime.
                Click(form, "Btn_BackupRestore");
            }
            finally
            {
                // Disposing stops the timer even if the click throws, so it cannot click dialogs
                // opened by later tests.
                timer.Dispose();
            }
        }

        private static string TempFolder()
        {
            // A unique path that is never created here.
            return Path.Combine(Path.GetTempPath(), "edoc-test-" + Guid.NewGuid().ToString("N"));
        }

        private static string InstallKey(string subKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key == null ? null : (string)key.GetValue("InstallPath");
            }
        }

        /// <summary>
        /// 写入安装路径；value 为 null 时删除该键
        /// </summary>
        private static void SetInstallKey(string subKey, string value)
        {
            if (value == null)
            {
                // The false argument keeps a missing key from throwing.
                Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
                return;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue("InstallPath", value);
            }
        }

        private static string Sql(string query)
        {
            // -N drops column headers, so SELECT COUNT(*) comes back as just 1. The query sits
            // inside double quotes and must not contain any itself.
            return Run("mysql", Server + " --default-character-set=utf8 -N edoc -e \"" + query + "\"");
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Output is read before waiting and then trimmed, so callers compare bare values.
                // Any nonzero exit code fails the test.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        #endregion
    }
}
