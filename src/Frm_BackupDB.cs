/*
 * Gives a window that dumps a local MySQL database to a timestamped .sql file and restores it from
 * a chosen file, by running mysqldump and mysql from the bin folder under an install path read
 * from the registry. The constructor builds the controls, then InitData reads that path and
 * derives the default backup folder. Each action button starts the database service first and
 * holds the working flag while it runs. The path button switches the path box between locked and
 * editable, and takes the typed path only on its second press. Status goes to a single log box,
 * coloured by outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using lanrirex.utils;

namespace lanrirex
{
    public class Frm_BackupDB : Form
    {
        private static string installPath;
        private static string backupPath;
        /// <summary>
        /// Set for the whole of a backup or restore, so a click that reaches either action handler
        /// while one is running returns at once; each handler clears it on every exit it reaches.
        /// </summary>
        private bool working;
        /// <summary>
        /// The path fields are static and shared by every instance of this form, so a second window
        /// sees the same paths; edit mode belongs to each window, like its button text.
        /// </summary>
        private bool customFlag;

        #region 初始化

        public Frm_BackupDB()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because InitData writes into the path and log text
            // boxes created there.
            InitData();
        }

        /// <summary>
        /// 初始化（根据安装路径设置备份目录）
        /// </summary>
        private void InitData()
        {
            installPath = GetInstallPath();
            if (installPath == null)
            {
                ShowErrorMessage("程序安装路径获取失败！");
                // With no install path, the form opens already in edit mode so a folder can be
                // typed in; backupPath is left as it was, since the field is static.
                customFlag = true;
                this.Btn_CustomPath.Text = "保存路径";
                this.TxtBox_BackupPath.ReadOnly = false;
                this.TxtBox_BackupPath.BackColor = System.Drawing.Color.LightCyan;
                return;
            }
            // Keeps everything before the last backslash, so an install path of C:\App\edoc gives
            // C:\App\edoc_data\backup\db; a path with no backslash makes LastIndexOf return -1 and
            // Substring throw.
            backupPath = installPath.Substring(0, installPath.LastIndexOf("\\")) + "\\edoc_data\\backup\\db";
            this.TxtBox_BackupPath.Text = backupPath;
            ShowMessage("初始化完成");
        }

        #endregion

        #region 按钮响应

        /// <summary>
        /// 备份
        /// </summary>
        private void Btn_BackupStart_Click(object sender, EventArgs e)
        {
            if (working)
            {
                return;
            }

            working = true;
            // The service is started before any mysql command runs; if that fails, the handler
            // clears working and stops.
            if (!WinServiceUtils.Startup("MySql_EDoc"))
            {
                ShowErrorMessage("数据库服务启动失败！");
                working = false;
                return;
            }
            // mysqldump -r does not create missing folders, so the target folder is created here
            // first; a folder that is unset, empty or invalid is reported and the flag is reset.
            try
            {
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
            }
            catch
            {
                ShowErrorMessage("备份路径无效！");
                working = false;
                return;
            }
            Backup();
            working = false;
        }

        /// <summary>
        /// 还原
        /// </summary>
        private void Btn_BackupRestore_Click(object sender, EventArgs e)
        {
            if (working)
            {
                return;
            }
            working = true;
            if (!WinServiceUtils.Startup("MySql_EDoc"))
            {
                ShowErrorMessage("数据库服务启动失败！");
                working = false;
                return;
            }
            Restore();
            working = false;
        }

        /// <summary>
        /// 手动填写备份路径
        /// </summary>
        private void Btn_CustomPath_Click(object sender, EventArgs e)
        {
            if (customFlag)
            {
                customFlag = false;
                this.Btn_CustomPath.Text = "手动填写";
                this.TxtBox_BackupPath.ReadOnly = true;
                // The typed text becomes the backup folder only here, on the second press, and is
                // not checked; a bad folder first shows up when a backup tries to create it.
                backupPath = this.TxtBox_BackupPath.Text;
                this.TxtBox_BackupPath.BackColor = System.Drawing.Color.Snow;
            }
            else
            {
                customFlag = true;
                this.Btn_CustomPath.Text = "保存路径";
                this.TxtBox_BackupPath.ReadOnly = false;
                this.TxtBox_BackupPath.BackColor = System.Drawing.Color.LightCyan;
            }
        }

        #endregion

        #region 核心功能

        /// <summary>
        /// 获取安装路径
        /// </summary>
        private string GetInstallPath()
        {
            // The key under WOW6432Node is tried first, then the plain SOFTWARE key. A missing
            // InstallPath value gives null, and a value that is not a string makes the cast throw.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\edoc");
            if (registryKey == null)
            {
                registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\edoc");
                if (registryKey == null)
                {
                    //电子表单未安装，直接退出
                    return null;
                }
            }
            using (registryKey)
            {
                return (string)registryKey.GetValue("InstallPath");
            }
        }

        /// <summary>
        /// 备份
        /// </summary>
        private void Backup()
        {
            // The timestamp follows the current culture; slashes and colons become dots and the
            // space a hyphen, so the name holds no path separators or colons.
            string filename = backupPath + "\\edoc_" + DateTime.Now.ToString().Replace("/", ".").Replace(":", ".").Replace(" ", "-") + ".sql";
            string cmdText = "mysqldump --quick --host=localhost --default-character-set=utf8 --lock-tables --verbose --force" +
                             " --port=3307 --user=root --password=YOUR_DB_PASSWORD edoc -r \"" + filename + "\"";
            // The command runs in the MySQL bin folder under the install path; the success message
            // follows as soon as Cmd returns, and no result from it is read here.
            CmdUtils.Cmd(installPath + "\\mysql-5.7-winx64\\bin", cmdText);

            ShowSuccessMessage("数据库已备份完成！路径：" + filename);
        }

        /// <summary>
        /// 还原
        /// </summary>
        private void Restore()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                OpenFileDialog dialog = new OpenFileDialog();
                // The dialog opens in the current backup folder, where Backup writes its files.
                dialog.InitialDirectory = backupPath;
                dialog.Filter = "sql文件|*.sql";
                dialog.Title = "请选择备份产生的sql文件";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string filepath = dialog.FileName;
                    // The < sends the chosen file into mysql's standard input, which needs the
                    // text to be run by a command shell.
                    sb.AppendFormat("mysql --host=localhost --default-character-set=utf8" +
                                    " --port=3307 --user=root --password=YOUR_DB_PASSWORD edoc<\"{0}\"", filepath);
                    string cmdText = sb.ToString();
                    // Confirmation is asked only after a file is chosen; No or Cancel leaves the
                    // database untouched and writes no log line.
                    if (MessageBox.Show("是否确定还原数据库？当前库中数据将丢失！！！", "警告",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        CmdUtils.Cmd(installPath + "\\mysql-5.7-winx64\\bin", cmdText);

                        // update.sql is applied once after a restore: only when update.sql exists
                        // and updated.txt does not; the marker then stops it from running after
                        // later restores.
                        if (File.Exists(installPath + "\\mysql-5.7-winx64\\data\\updated.txt") == false)
                        {
                            if (File.Exists(installPath + "\\mysql-5.7-winx64\\data\\update.sql"))
                            {
                                CmdUtils.Cmd(installPath + "\\mysql-5.7-winx64\\bin", "mysql -h127.0.0.1 -P3307 -uroot -pYOUR_DB_PASSWORD edoc < \""+installPath + "\\mysql-5.7-winx64\\data\\update.sql\"");
                                // The marker is written after the script command returns, whatever
                                // that command's outcome; its handle is closed at once.
                                File.Create(installPath + "\\mysql-5.7-winx64\\data\\updated.txt").Close();
                            }
                        }

                        ShowSuccessMessage("数据库还原成功！");
                    }
                }
            }
            catch
            {
                // Any exception from the dialog, the commands or creating the marker ends here
                // with a single generic message.
                ShowErrorMessage("数据库还原失败！");
            }
        }

        /// <summary>
        /// 展示正常信息
        /// </summary>
        private void ShowMessage(string message)
        {
            // Each message replaces the whole log text, so only the latest line is visible;
            // slashes in the timestamp become hyphens.
            TxtBox_Log.Text = "[" + DateTime.Now.ToString().Replace("/", "-") + "]：" + message;
            TxtBox_Log.ForeColor = System.Drawing.Color.Black;
        }

        /// <summary>
        /// 展示成功信息
        /// </summary>
        private void ShowSuccessMessage(string message)
        {
            // Same format as ShowMessage; only the text colour differs.
            TxtBox_Log.Text = "[" + DateTime.Now.ToString().Replace("/", "-") + "]：" + message;
            TxtBox_Log.ForeColor = System.Drawing.Color.Green;
        }

        /// <summary>
        /// 展示错误信息
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            TxtBox_Log.Text = "[" + DateTime.Now.ToString().Replace("/", "-") + "]：" + message;
            TxtBox_Log.ForeColor = System.Drawing.Color.Red;
        }

        #endregion 

        #region 设计器生成

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.Lbl_BackupPath = new System.Windows.Forms.Label();
            this.TxtBox_BackupPath = new System.Windows.Forms.TextBox();
            this.TxtBox_Log = new System.Windows.Forms.TextBox();
            this.Lbl_Log = new System.Windows.Forms.Label();
            this.Btn_BackupStart = new System.Windows.Forms.Button();
            this.Btn_BackupRestore = new System.Windows.Forms.Button();
            this.Btn_CustomPath = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // Lbl_BackupPath
            // 
            this.Lbl_BackupPath.AutoSize = true;
            this.Lbl_BackupPath.Location = new System.Drawing.Point(13, 13);
            this.Lbl_BackupPath.Name = "Lbl_BackupPath";
            this.Lbl_BackupPath.Size = new System.Drawing.Size(65, 12);
            this.Lbl_BackupPath.TabIndex = 5;
            this.Lbl_BackupPath.Text = "备份路径：";
            // 
            // TxtBox_BackupPath
            // 
            this.TxtBox_BackupPath.BackColor = System.Drawing.Color.Snow;
            this.TxtBox_BackupPath.Location = new System.Drawing.Point(84, 10);
            this.TxtBox_BackupPath.Name = "TxtBox_BackupPath";
            this.TxtBox_BackupPath.Size = new System.Drawing.Size(333, 21);
            this.TxtBox_BackupPath.TabIndex = 3;
            // 
            // TxtBox_Log
            // 
            this.TxtBox_Log.BackColor = System.Drawing.Color.Snow;
            this.TxtBox_Log.Location = new System.Drawing.Point(15, 74);
            this.TxtBox_Log.Name = "TxtBox_Log";
            this.TxtBox_Log.ReadOnly = true;
            this.TxtBox_Log.Size = new System.Drawing.Size(402, 21);
            this.TxtBox_Log.TabIndex = 4;
            // 
            // Lbl_Log
            // 
            this.Lbl_Log.AutoSize = true;
            this.Lbl_Log.Location = new System.Drawing.Point(13, 59);
            this.Lbl_Log.Name = "Lbl_Log";
            this.Lbl_Log.Size = new System.Drawing.Size(65, 12);
            this.Lbl_Log.TabIndex = 6;
            this.Lbl_Log.Text = "运行信息：";
            // 
            // Btn_BackupStart
            // 
            this.Btn_BackupStart.ForeColor = System.Drawing.Color.ForestGreen;
            this.Btn_BackupStart.Location = new System.Drawing.Point(332, 101);
            this.Btn_BackupStart.Name = "Btn_BackupStart";
            this.Btn_BackupStart.Size = new System.Drawing.Size(85, 30);
            this.Btn_BackupStart.TabIndex = 0;
            this.Btn_BackupStart.Text = "开始备份";
            this.Btn_BackupStart.UseVisualStyleBackColor = true;
            this.Btn_BackupStart.Click += new System.EventHandler(this.Btn_BackupStart_Click);
            // 
            // Btn_BackupRestore
            // 
            this.Btn_BackupRestore.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Btn_BackupRestore.ForeColor = System.Drawing.Color.Olive;
            this.Btn_BackupRestore.Location = new System.Drawing.Point(241, 101);
            this.Btn_BackupRestore.Name = "Btn_BackupRestore";
            this.Btn_BackupRestore.Size = new System.Drawing.Size(85, 30);
            this.Btn_BackupRestore.TabIndex = 1;
            this.Btn_BackupRestore.Text = "还原备份";
            this.Btn_BackupRestore.UseVisualStyleBackColor = true;
            this.Btn_BackupRestore.Click += new System.EventHandler(this.Btn_BackupRestore_Click);
            // 
            // Btn_CustomPath
            // 
            this.Btn_CustomPath.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Btn_CustomPath.ForeColor = System.Drawing.Color.Black;
            this.Btn_CustomPath.Location = new System.Drawing.Point(15, 101);
            this.Btn_CustomPath.Name = "Btn_CustomPath";
            this.Btn_CustomPath.Size = new System.Drawing.Size(85, 30);
            this.Btn_CustomPath.TabIndex = 2;
            this.Btn_CustomPath.Text = "手动填写";
            this.Btn_CustomPath.UseVisualStyleBackColor = true;
            this.Btn_CustomPath.Click += new System.EventHandler(this.Btn_CustomPath_Click);
            // 
            // Frm_BackupDB
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 140);
            this.Controls.Add(this.Btn_CustomPath);
            this.Controls.Add(this.Btn_BackupRestore);
            this.Controls.Add(this.Btn_BackupStart);
            this.Controls.Add(this.Lbl_Log);
            this.Controls.Add(this.TxtBox_Log);
            this.Controls.Add(this.TxtBox_BackupPath);
            this.Controls.Add(this.Lbl_BackupPath);
            this.MaximizeBox = false;
            this.Name = "Frm_BackupDB";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "备份数据库";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// Controls created and laid out in InitializeComponent; the path box and log box are also
        /// written at run time by the methods above.
        /// </summary>
        private System.Windows.Forms.Label Lbl_BackupPath;
        private System.Windows.Forms.TextBox TxtBox_BackupPath;
        private System.Windows.Forms.TextBox TxtBox_Log;
        private System.Windows.Forms.Label Lbl_Log;
        private System.Windows.Forms.Button Btn_BackupStart;
        private System.Windows.Forms.Button Btn_BackupRestore;
        private System.Windows.Forms.Button Btn_CustomPath;

        #endregion 
    }

}
