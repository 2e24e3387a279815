/*
 * Imports the two-class data into a SQLite file in a per-test temp folder, adds master rows, runs
 * a report generator and reads the written .xls back with NPOI. Plain cells are read directly and
 * formula cells through an HSSF evaluator, with zero-based row and column indexes. Other cases
 * check that a student file ends at its written length, that a class beyond the template's class
 * sheets still appears, and that empty data or two books are refused.
 */
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using renmeVio.logic;
using Xunit;

namespace renmeVio.Tests
{
    public class ReportTests
    {
        private readonly string folder = TestCsv.NewFolder();
        private string connectionString => "Data Source=" + Path.Combine(folder, "test.db");

        /// <summary>2クラス分のCSVをメイン画面の取込で取り込み、マスタを登録する（大項目02の名称はなし）</summary>
        private void ImportWithMasters()
        {
            TestCsv.WriteTwoClasses(folder);
            MainForm.ImportCsvFolder(folder, connectionString);
            // The insert names no columns, so the values must follow each master table's column
            // order.
            Insert("大項目マスタ", "総合英語05", "01", "動詞");
            Insert("小項目マスタ", "総合英語05", "01", "02", "be動詞", "基本", "主語が複数なら are");
        }

        private void Insert(string table, params string[] values)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                string[] names = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    // Values are bound as @p0, @p1 and so on; only the table name goes into the
                    // SQL text.
                    names[i] = "@p" + i;
                }
                using (var command = new SQLiteCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", names) + ")", connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue(names[i], values[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        private static HSSFWorkbook Open(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return new HSSFWorkbook(file);
            }
        }

        private static ICell Cell(ISheet sheet, int row, int column)
        {
            // GetRow gives null for a row that was never written, so this helper throws there;
            // checks for a missing row call GetRow directly.
            return sheet.GetRow(row).GetCell(column);
        }

        [Fact]
        public void TeacherReportShowsTheFiguresOfTheViews()
        {
            ImportWithMasters();
            // Maximum 6 matches how MainForm prepares the bar, and the generator is expected to
            // bring Value up to it.
            var progressBar = new ProgressBar { Maximum = 6 };

            reportGenerateForTeacher.doGenerate(progressBar, folder, connectionString);

            Assert.Equal(6, progressBar.Value);
            var workbook = Open(Path.Combine(folder, "先生向けレポート.xls"));
            var evaluator = new HSSFFormulaEvaluator(workbook);

            // 正答率 66.67, 100, 33.33, 66.67 の4人
            var sheet1 = workbook.GetSheet("1_スコア校内度数分布");
            // The count is the text "4", not 5, because the unsubmitted student is left out; the
            // 60-69 band holds the two 66.67 scores.
            Assert.Equal("4", Cell(sheet1, 1, 1).StringCellValue);
            Assert.Equal("60-69", Cell(sheet1, 11, 0).StringCellValue);
            Assert.Equal(2, Cell(sheet1, 11, 1).NumericCellValue);
            Assert.Equal("90-100", Cell(sheet1, 14, 0).StringCellValue);

            // 大項目01は8解答中5正答、02は4解答中3正答でマスタに名称なし
            var sheet2 = workbook.GetSheet("2_文法項目別正答率");
            Assert.Equal("動詞", Cell(sheet2, 5, 0).StringCellValue);
            // Item 01 is 5/8 = 62.5, and 68.75 is the mean of 62.5 and item 02's 3/4 = 75.
            Assert.Equal(62.5, Cell(sheet2, 5, 1).NumericCellValue);
            Assert.Equal("", Cell(sheet2, 6, 0).StringCellValue);
            Assert.Equal(68.75, evaluator.Evaluate(Cell(sheet2, 5, 2)).NumberValue);

            var class01 = workbook.GetSheet("2_文法項目別正答率_class01");
            Assert.Equal("1組", Cell(class01, 0, 1).StringCellValue);
            // For 1組 alone, item 01 is 3 of 4 answers (75) and item 02 is 2 of 2 (100); 87.5 is
            // the mean of the two.
            Assert.Equal(100, Cell(class01, 7, 1).NumericCellValue);
            Assert.Equal(87.5, evaluator.Evaluate(Cell(class01, 6, 2)).NumberValue);
            Assert.False(workbook.IsSheetHidden(workbook.GetSheetIndex("2_文法項目別正答率_class01")));
            Assert.False(workbook.IsSheetHidden(workbook.GetSheetIndex("2_文法項目別正答率_class02")));
            Assert.True(workbook.IsSheetHidden(workbook.GetSheetIndex("2_文法項目別正答率_class03")));

            // 問2（正答位置2）の選択肢別人数は 1, 2, 1, 0
            var sheet3 = workbook.GetSheet("3_文法問題別校内正答率");
            Assert.Equal("02", Cell(sheet3, 2, 0).StringCellValue);
            // Among submitted students, question 2 has 2 correct answers. The choices is, are, am
            // and be were picked 1, 2, 1 and 0 times, and 2 of 4 gives the 50 below.
            Assert.Equal(new double[] { 2, 1, 2, 1, 0 }, new[] { Cell(sheet3, 2, 1).NumericCellValue, Cell(sheet3, 2, 3).NumericCellValue, Cell(sheet3, 2, 4).NumericCellValue, Cell(sheet3, 2, 5).NumericCellValue, Cell(sheet3, 2, 6).NumericCellValue });
            Assert.Equal(50, evaluator.Evaluate(Cell(sheet3, 2, 2)).NumberValue);
            Assert.Equal("be動詞", Cell(sheet3, 2, 8).StringCellValue);

            var sheet4 = workbook.GetSheet("4_文法問題別クラス正答率");
            Assert.Equal("2組", Cell(sheet4, 4, 0).StringCellValue);
            Assert.Equal(1, Cell(sheet4, 4, 4).NumericCellValue);
            // 2組 has two submitted students and one correct answer on this row, so the class rate
            // is 50.
            Assert.Equal(50, evaluator.Evaluate(Cell(sheet4, 4, 3)).NumberValue);

            // 学籍番号順、順位は正答数 2, 3, 1, 2 の順位
            var sheet5 = workbook.GetSheet("5_学籍番号順スコア");
            Assert.Equal("1001", Cell(sheet5, 5, 0).StringCellValue);
            // Ties share a rank and the next rank is skipped: 3 correct ranks 1, both students
            // with 2 rank 2, and 1 correct ranks 4.
            Assert.Equal(new double[] { 2, 1, 4, 2 }, new[] { Cell(sheet5, 5, 3).NumericCellValue, Cell(sheet5, 6, 3).NumericCellValue, Cell(sheet5, 7, 3).NumericCellValue, Cell(sheet5, 8, 3).NumericCellValue });
        }

        [Fact]
        public void StudentReportsOnlyForSubmittedStudents()
        {
            ImportWithMasters();
            // A ProgressBar's Value may not exceed its Maximum, so ending at 4 from Maximum 0
            // shows the generator raises Maximum itself, one step per submitted student.
            var progressBar = new ProgressBar { Maximum = 0 };

            reportGenerateForStudent.doGenerate(progressBar, folder, connectionString);

            Assert.Equal(4, progressBar.Value);
            Assert.Equal(4, Directory.GetFiles(folder, "S*.xls").Length);
            Assert.False(File.Exists(Path.Combine(folder, "S201_2001_S201.xls")));

            // 1組の青木：問2のみ誤答、未提出者を除いて全校2位（100, 66.67, 66.67, 33.33）、クラス2位
            var workbook = Open(Path.Combine(folder, "S101_1001_S101.xls"));
            var sheet = workbook.GetSheet("成績表");
            Assert.Equal("2026-07-01", Cell(sheet, 0, 2).StringCellValue);
            // S101's own rate is 66.67. The school mean (66.67+100+33.33+66.67)/4 also rounds to
            // 66.67, and 83.335 is the 1組 mean of 66.67 and 100; S101 ranks 2 in both.
            Assert.Equal(66.67, Cell(sheet, 2, 2).NumericCellValue, 2);
            Assert.Equal(66.67, Cell(sheet, 3, 2).NumericCellValue, 2);
            Assert.Equal(2, Cell(sheet, 3, 5).NumericCellValue);
            Assert.Equal(83.335, Cell(sheet, 4, 2).NumericCellValue, 3);
            Assert.Equal(2, Cell(sheet, 4, 5).NumericCellValue);
            Assert.Equal("02", Cell(sheet, 27, 1).StringCellValue);
            Assert.Equal("主語が複数なら are", Cell(sheet, 27, 5).StringCellValue);
            // Only question 02 was answered wrongly, so row 27 is the last row written and row 28
            // does not exist.
            Assert.Null(sheet.GetRow(28));

            var data = workbook.GetSheet("data");
            Assert.Equal("動詞", Cell(data, 1, 0).StringCellValue);
            // For S101, item 01 is 1 of 2 (50) against the school's 62.5, and item 02 is 1 of 1
            // (100) against 75; with no third item there is no row 3.
            Assert.Equal(new double[] { 50, 62.5, 100, 75 }, new[] { Cell(data, 1, 1).NumericCellValue, Cell(data, 1, 2).NumericCellValue, Cell(data, 2, 1).NumericCellValue, Cell(data, 2, 2).NumericCellValue });
            Assert.Null(data.GetRow(3));

            // 2組の小川：未提出者を除いてクラス1位
            Assert.Equal(1, Cell(Open(Path.Combine(folder, "S203_2003_S203.xls")).GetSheet("成績表"), 4, 5).NumericCellValue);
        }

        [Fact]
        public void StudentReportIsCutToTheWrittenWorkbook()
        {
            ImportWithMasters();
            // 表計算ソフトで保存し直したテンプレート（NPOIで書き直すと元のファイルより小さくなる）
            Directory.CreateDirectory(Path.Combine(folder, "resource"));
            File.Copy("st_template_resaved.xls", Path.Combine(folder, "resource", "st_template.xls"));
            string currentDirectory = Directory.GetCurrentDirectory();
            // The generator is run from the folder that holds the template copy under resource.
            // The finally block restores the directory because the current directory belongs to
            // the whole process.
            Directory.SetCurrentDirectory(folder);
            try
            {
                reportGenerateForStudent.doGenerate(new ProgressBar(), folder, connectionString);
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
            }

            // 全問正解の伊藤のブックはテンプレートより小さく、ファイルはその長さで終わる
            string path = Path.Combine(folder, "S102_1002_S102.xls");
            var written = new MemoryStream();
            Open(path).Write(written, false);
            // Writing the opened workbook again gives its length in bytes, which the file on disk
            // must match exactly.
            Assert.Equal(written.Length, new FileInfo(path).Length);
        }

        [Fact]
        public void TeacherReportWithMoreClassesThanClassSheets()
        {
            // テンプレートのクラス別シートは10クラス分
            for (int i = 1; i <= 11; i++)
            {
                TestCsv.Write(Path.Combine(folder, i + ".csv"), i.ToString("D2") + "組", "総合英語", "020102", "S" + i + ",1" + i + ",青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at");
            }
            MainForm.ImportCsvFolder(folder, connectionString);

            reportGenerateForTeacher.doGenerate(new ProgressBar { Maximum = 6 }, folder, connectionString);

            var workbook = Open(Path.Combine(folder, "先生向けレポート.xls"));
            Assert.Equal("10組", Cell(workbook.GetSheet("2_文法項目別正答率_class10"), 0, 1).StringCellValue);
            // Class 11 has no class sheet of its own but still gets its row on sheet 4; rows 4 and
            // 31 for classes 2 and 11 fit a step of three rows per class with this data.
            Assert.Equal("11組", Cell(workbook.GetSheet("4_文法問題別クラス正答率"), 31, 0).StringCellValue);
        }

        [Fact]
        public void TeacherReportRefusesNoDataAndTwoBooks()
        {
            MainForm.ImportCsvFolder(folder, connectionString);
            var ex = Assert.Throws<TestLogReportException>(() => reportGenerateForTeacher.doGenerate(new ProgressBar { Maximum = 6 }, folder, connectionString));
            Assert.Equal("処理対象のデータが存在しません。", ex.Message);

            TestCsv.Write(Path.Combine(folder, "a.csv"), "1組", "総合英語", "020102", "S101,1001,青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at");
            TestCsv.Write(Path.Combine(folder, "b.csv"), "1組", "英文法", "020102", "S101,1001,青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at");
            // The same class and test in two books, 総合英語 and 英文法, must be refused.
            MainForm.ImportCsvFolder(folder, connectionString);
            ex = Assert.Throws<TestLogReportException>(() => reportGenerateForTeacher.doGenerate(new ProgressBar { Maximum = 6 }, folder, connectionString));
            Assert.StartsWith("入力データにおいて、複数の書籍のテストが検出されました。", ex.Message);
        }
    }
}
