/*
 * Runs CreateReport on a real form whose folder boxes the tests fill in. One run covers the
 * two-class data and checks the message, progress and output files; the other covers each missing
 * folder in turn.
 */
using System.IO;
using Xunit;

namespace renmeVio.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void CreateReportImportsTheFolderAndWritesTheReports()
        {
            string csvFolder = TestCsv.NewFolder();
            string outputFolder = TestCsv.NewFolder();
            TestCsv.WriteTwoClasses(csvFolder);

            using (var form = new MainForm())
            {
                form.textBoxCsvFolder.Text = csvFolder;
                form.textBoxOutputFolder.Text = outputFolder;

                Assert.Equal("レポートの作成が完了しました。", form.CreateReport());
                // 先生向けの6段階と提出済の生徒4人分
                Assert.Equal(10, form.progressBar.Value);
            }
            Assert.True(File.Exists(Path.Combine(outputFolder, "先生向けレポート.xls")));
            // Five files are expected: the teacher report plus one per submitted student, with
            // none for the unsubmitted student.
            Assert.Equal(5, Directory.GetFiles(outputFolder, "*.xls").Length);
        }

        [Fact]
        public void CreateReportNamesTheMissingFolderAndRunsNothing()
        {
            string outputFolder = TestCsv.NewFolder();
            using (var form = new MainForm())
            {
                form.textBoxOutputFolder.Text = outputFolder;
                Assert.Equal("CSVフォルダが存在しません。CSVフォルダを指定してください。", form.CreateReport());

                form.textBoxCsvFolder.Text = outputFolder;
                // Now only the output folder is missing, so the second check is the one that
                // fails.
                form.textBoxOutputFolder.Text = Path.Combine(outputFolder, "none");
                Assert.Equal("出力先フォルダが存在しません。出力先フォルダを指定してください。", form.CreateReport());
            }
            // The folder stays empty, so neither rejected call wrote anything to it.
            Assert.Empty(Directory.GetFiles(outputFolder));
        }
    }
}
