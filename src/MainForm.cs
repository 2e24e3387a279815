/*
 * Collects a CSV folder and an output folder from the user. On the report button it checks that
 * both folders exist, rebuilds the SQLite work tables from the folder's CSV files, then runs the
 * teacher and student report generators against the same database. Failures in the import or
 * report steps come back as the text shown in the message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using renmeVio.logic;

namespace renmeVio
{
    public partial class MainForm : Form
    {
        /// <summary>作業ディレクトリのデータベースファイル（テンプレートの resource/ と同じく相対パス）</summary>
        private const string connectionString = "Data Source=renmeVio.db";

        public MainForm()
        {
            InitializeComponent();
        }

        private void buttonCsvFolder_Click(object sender, EventArgs e)
        {
            SelectFolder(textBoxCsvFolder);
        }

        private void buttonOutputFolder_Click(object sender, EventArgs e)
        {
            SelectFolder(textBoxOutputFolder);
        }

        // フォルダ選択ダイアログで選んだフォルダをテキストボックスに入れる
        private void SelectFolder(TextBox textBox)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Opening at the current text starts the user at the folder already entered; on
                // cancel the text is kept.
                dialog.SelectedPath = textBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void buttonCreateReport_Click(object sender, EventArgs e)
        {
            buttonCreateReport.Enabled = false;
            // CreateReport catches failures in the import and report steps and returns their
            // message, so the button is enabled again before the message is shown.
            string message = CreateReport();
            buttonCreateReport.Enabled = true;
            MessageBox.Show(this, message, Text);
        }

        /// <summary>CSVの取込からレポート作成までを実行する</summary>
        /// <returns>利用者に表示するメッセージ</returns>
        internal string CreateReport()
        {
            string csvFolder = textBoxCsvFolder.Text;
            string outputFolder = textBoxOutputFolder.Text;
            // Both folders are checked before the database is touched, so a wrong path leaves the
            // tables from the last run in place.
            if (!Directory.Exists(csvFolder))
            {
                return "CSVフォルダが存在しません。CSVフォルダを指定してください。";
            }
            if (!Directory.Exists(outputFolder))
            {
                return "出力先フォルダが存在しません。出力先フォルダを指定してください。";
            }

            try
            {
                ImportCsvFolder(csvFolder, connectionString);

                // レポート作成（先生向けは6段階、生徒向けは生徒ごとに1段階を追加する）
                progressBar.Value = 0;
                // Example from the tests: two classes with four submitted students end at Value
                // 10, which is six teacher steps plus four.
                progressBar.Maximum = 6;
                reportGenerateForTeacher.doGenerate(progressBar, outputFolder, connectionString);
                reportGenerateForStudent.doGenerate(progressBar, outputFolder, connectionString);
            }
            catch (Exception ex)
            {
                // TestLogReportExceptionのメッセージは利用者向け
                return ex.Message;
            }
            return "レポートの作成が完了しました。";
        }

        /// <summary>作業テーブルを作り直し、フォルダ内のCSVをファイル名順に取り込む</summary>
        internal static void ImportCsvFolder(string csvFolder, string connectionString)
        {
            // Dropping and recreating the tables first means each run holds only the rows of the
            // files now in the folder.
            LogCsvToSQLiteConverter.DropWorkTables(connectionString);
            LogCsvToSQLiteConverter.CreateDatabaseAndTables(connectionString);
            string[] csvFiles = Directory.GetFiles(csvFolder, "*.csv");
            // Ordinal order does not depend on the culture or on how the file system lists files;
            // for example, "10.csv" sorts before "2.csv".
            Array.Sort(csvFiles, StringComparer.Ordinal);
            foreach (string csvFile in csvFiles)
            {
                LogCsvToSQLiteConverter.ImportCsvToDatabase(csvFile, connectionString);
            }
            LogCsvToSQLiteConverter.UpdateTables(connectionString);
        }
    }
}
