/*
 * Imports CSV data into a SQLite file in a new temp folder for each test and reads results back as
 * single text values. The cases cover a two-class import, a file whose bad metadata must leave no
 * rows, an empty question count stored as NULL, and the line parser's quote rules.
 */
using System.Data.SQLite;
using System.IO;
using renmeVio.logic;
using Xunit;

namespace renmeVio.Tests
{
    public class LogCsvToSQLiteConverterTests
    {
        private static string Scalar(string connectionString, string sql)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    // Convert.ToString turns a NULL column or an empty result into an empty string
                    // and a number into text such as "2", which is why the asserts compare
                    // strings.
                    return System.Convert.ToString(command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void ImportsTwoClassesOfOneTest()
        {
            string folder = TestCsv.NewFolder();
            TestCsv.WriteTwoClasses(folder);
            string connectionString = "Data Source=" + Path.Combine(folder, "test.db");

            MainForm.ImportCsvFolder(folder, connectionString);
            // 作成済みのテーブルとインデックスがあっても作成処理は失敗しない
            LogCsvToSQLiteConverter.CreateDatabaseAndTables(connectionString);

            Assert.Equal("2", Scalar(connectionString, "SELECT count(*) FROM ヘッダ"));
            // Two class files of the same test give two header rows that share one header ID.
            Assert.Equal("1", Scalar(connectionString, "SELECT count(distinct ヘッダID) FROM ヘッダ"));
            Assert.Equal("1782864000", Scalar(connectionString, "SELECT min(配信開始日時) FROM ヘッダ"));
            Assert.Equal("総合英語05", Scalar(connectionString, "SELECT 対象書籍 FROM ヘッダ WHERE クラス='2組'"));
            Assert.Equal("3", Scalar(connectionString, "SELECT count(*) FROM 設問"));
            // Question 2 carries the metadata 020102, which is read in pairs: question 02, major
            // item 01, minor item 02. "are" is the second of is／are／am／be, which gives answer
            // position 2.
            Assert.Equal("02|01|02|2|総合英語05|語順, 並べ替え",
                Scalar(connectionString, "SELECT 問題番号Q2||'|'||大項目コード||'|'||小項目コード||'|'||問題正答位置||'|'||対象書籍||'|'||問題文Q1文字列 FROM 設問 WHERE 問題番号Q2='02'"));
            // In code order S101, S102, S201, S202, S203, scores of 2, 3, 3, 1 and 2 out of 3 give
            // 66.67, 100.0, 100.0, 33.33 and 66.67. Only the unsubmitted S201 has status 0.
            Assert.Equal("1|66.67,1|100.0,0|100.0,1|33.33,1|66.67",
                Scalar(connectionString, "SELECT group_concat(ステータス||'|'||正答率, ',') FROM (SELECT * FROM 生徒 ORDER BY 生徒コード)"));
            // S203 answered "on" to question 3 (metadata 030201, major item 02), so the answer is
            // marked 0 and stored as choice 2 of in／on／at／to.
            Assert.Equal("0|2|02|総合英語05",
                Scalar(connectionString, "SELECT sk.採点||'|'||sk.解答選択肢位置||'|'||sk.大項目コード||'|'||sk.対象書籍 FROM 生徒解答 sk JOIN 生徒 s ON s.生徒ID=sk.生徒ID JOIN 設問 q ON q.設問ID=sk.設問ID WHERE s.生徒コード='S203' AND q.問題番号Q2='03'"));
        }

        [Fact]
        public void MetadataNotSixDigitsRollsBackTheFile()
        {
            string folder = TestCsv.NewFolder();
            string connectionString = "Data Source=" + Path.Combine(folder, "test.db");
            string csvFile = Path.Combine(folder, "bad.csv");
            TestCsv.Write(csvFile, "1組", "総合英語", "0201", "S101,1001,青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at");
            LogCsvToSQLiteConverter.DropWorkTables(connectionString);
            LogCsvToSQLiteConverter.CreateDatabaseAndTables(connectionString);

            var ex = Assert.Throws<TestLogReportException>(() => LogCsvToSQLiteConverter.ImportCsvToDatabase(csvFile, connectionString));

            Assert.Equal("問題番号Q2のメタデータ桁数が6桁ではありません。", ex.Message);
            // Summing all three table counts checks in one query that none of the rows read before
            // the error were kept.
            Assert.Equal("0", Scalar(connectionString, "SELECT (SELECT count(*) FROM ヘッダ)+(SELECT count(*) FROM 設問)+(SELECT count(*) FROM 生徒)"));
        }

        [Fact]
        public void QuestionCountThatIsNotANumberIsStoredAsNull()
        {
            string folder = TestCsv.NewFolder();
            string connectionString = "Data Source=" + Path.Combine(folder, "test.db");
            string csvFile = Path.Combine(folder, "a.csv");
            TestCsv.Write(csvFile, "1組", "総合英語", "020102", "S101,1001,青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at");
            File.WriteAllText(csvFile, File.ReadAllText(csvFile).Replace("出題数,3問", "出題数,"));

            MainForm.ImportCsvFolder(folder, connectionString);

            // The test expects both the header's question count and the single student's rate to
            // be NULL rather than zero.
            Assert.Equal("1|1", Scalar(connectionString, "SELECT (SELECT count(*) FROM ヘッダ WHERE 出題数 IS NULL)||'|'||(SELECT count(*) FROM 生徒 WHERE 正答率 IS NULL)"));
        }

        [Fact]
        public void CsvLineParserKeepsQuotedCommaAndDoubledQuote()
        {
            // The input is a,"b, ""c""",, so the quoted comma stays in the second field, each
            // doubled quote becomes one quote, and the two trailing commas give two empty fields.
            var parts = CsvLineParser.MakeArrayFromCsvLine("a,\"b, \"\"c\"\"\",,");

            Assert.Equal(new[] { "a", "b, \"c\"", "", "" }, parts);
        }
    }
}
