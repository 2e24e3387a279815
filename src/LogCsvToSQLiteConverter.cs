/*
 * Loads a fixed-layout test-log CSV into a SQLite database and builds report views over it. The
 * expected call order is CreateDatabaseAndTables, then ImportCsvToDatabase once per CSV file, then
 * UpdateTables, which fills the derived columns the views read. DropWorkTables clears the four
 * work tables; the two master tables and the views stay. Import reads each file in three blocks:
 * 15 header lines, 4 question lines and one line per student, with each question taking two
 * columns starting at column 6. Rows are linked through SHA-256 hex IDs built from header, class,
 * question and student text, and an OrderedDictionary carries question IDs from the question block
 * to the student rows by column order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace renmeVio.logic
{
    /// <summary>
    /// Holds only static methods and no fields, so all shared state lives in the database named by
    /// the connection string, and each public method opens its own connection.
    /// </summary>
    class LogCsvToSQLiteConverter
    {
        /// <summary>DatabaseのDML後処理を実行する</summary>
        /// <param name="connectionString">SQLite接続情報</param>
        public static void UpdateTables(string connectionString)
        {
            // Fills columns the import leaves empty or raw, so it must run after every
            // ImportCsvToDatabase call and before the views are read. 設問.対象書籍 and 生徒解答.対象書籍 come
            // from ヘッダ, 生徒解答.大項目コード comes from 設問, and 生徒.正答率 is computed only here.
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // UPDATE文の組み立て
                string sql = $@"
                -- 日時をunixepochに
                UPDATE ヘッダ SET
                配信開始日時=strftime('%s',配信開始日時)
                ,配信終了日時=strftime('%s',配信終了日時);

                UPDATE 設問 AS q SET 対象書籍=(SELECT 対象書籍 FROM ヘッダ h WHERE h.ヘッダID=q.ヘッダID LIMIT 1);
                UPDATE 生徒解答 AS sk SET 大項目コード=(SELECT 大項目コード FROM 設問 q WHERE q.設問ID=sk.設問ID);
                UPDATE 生徒解答 AS sk SET 対象書籍=(SELECT 対象書籍 FROM ヘッダ h WHERE h.クラスID=sk.クラスID);
                UPDATE 生徒 AS s SET 正答率 = ROUND((CAST(正答数 AS REAL)/(SELECT 出題数 FROM ヘッダ h WHERE h.クラスID=s.クラスID)) * 100, 2) ;
            ";

                // The date step expects text such as year-month-day 00:00:00 from
                // GetNormalizedDate, which strftime('%s') turns into Unix seconds; text strftime
                // cannot read becomes NULL. 正答率 is 正答数 divided by the class's 出題数, times 100,
                // rounded to two places: 17 of 20 gives 85.0, while a NULL or zero 出題数 gives NULL
                // in SQLite.
                using (var command = new SQLiteCommand(sql, connection))
                {
                    // System.Data.SQLite runs the semicolon-separated statements in order. A
                    // subquery that finds no row sets the column to NULL, e.g. an answer whose
                    // 設問ID has no 設問 row gets a NULL 大項目コード.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Database出力用の一時テーブルを削除する</summary>
        /// <param name="connectionString">SQLite接続情報</param>
        public static void DropWorkTables(string connectionString)
        {
            // Drops only the four work tables. IF EXISTS makes an already missing table harmless.
            // Views that read these tables fail with "no such table" until CreateDatabaseAndTables
            // recreates them.
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // DROP文の組み立て
                string sql = $@"
                drop table if exists ヘッダ;
                drop table if exists 設問;
                drop table if exists 生徒;
                drop table if exists 生徒解答;
            ";

                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The work tables have no keys or constraints. Duplicate checks are done by the SELECT COUNT
        /// queries in the import code.
        /// </summary>
        public static void CreateDatabaseAndTables(string connectionString)
        {
            // Every statement uses IF NOT EXISTS, so calling this on an existing database keeps
            // tables, indexes, views and data as they are; an edited view definition here does not
            // replace a view that already exists.
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // ヘッダ テーブルの構築
                string sql = $@"
                CREATE TABLE IF NOT EXISTS ヘッダ
                (
                    ヘッダID TEXT
                    ,クラスID TEXT
                    ,タイトル行 TEXT
                    ,出力日時 TEXT
                    ,テスト名 TEXT
                    ,対象書籍 TEXT
                    ,コメント TEXT
                    ,出題数 INTEGER
                    ,クラス TEXT
                    ,配信開始日時 TEXT
                    ,配信終了日時 TEXT
                    ,解答者数 INTEGER
                    ,クラスの人数 INTEGER
                    ,正答率 TEXT
                    ,配信登録者 TEXT
                     ,CreateDatetime TEXT
                );
                CREATE INDEX IF NOT EXISTS header_000 ON ヘッダ(ヘッダID);
                CREATE INDEX IF NOT EXISTS header_001 ON ヘッダ(クラスID);
                CREATE INDEX IF NOT EXISTS header_002 ON ヘッダ(対象書籍);
                ";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // 設問 テーブルの構築
                sql = $@"
                CREATE TABLE IF NOT EXISTS 設問
                (
                    設問ID TEXT
                    ,ヘッダID TEXT
                    ,対象書籍 TEXT
                    ,問題文Q1文字列 TEXT
                    ,大項目コード TEXT
                    ,問題番号Q2 TEXT
                    ,問題文Q2文字列 TEXT
                    ,小項目コード TEXT
                    ,問題選択肢文字列 TEXT
                    ,クラス内正答率 TEXT
                    ,問題正答文字列 TEXT
                    ,問題正答位置 INTEGER
                    ,CreateDatetime TEXT
                );
                CREATE INDEX IF NOT EXISTS question_000 ON 設問(設問ID);
                CREATE INDEX IF NOT EXISTS question_001 ON 設問(ヘッダID);
                CREATE INDEX IF NOT EXISTS question_002 ON 設問(対象書籍);
                CREATE INDEX IF NOT EXISTS question_003 ON 設問(問題番号Q2);
                CREATE INDEX IF NOT EXISTS question_004 ON 設問(大項目コード);
                CREATE INDEX IF NOT EXISTS question_005 ON 設問(小項目コード);
                ";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // 生徒 テーブルの構築
                sql = $@"
                CREATE TABLE IF NOT EXISTS 生徒
                (
                    生徒ID TEXT
                    ,クラスID TEXT
                    ,生徒コード TEXT
                    ,学籍番号 TEXT
                    ,生徒名 TEXT
                    ,テスト提出日時 TEXT
                    ,ステータス INTEGER
                    ,正答数 INTEGER
                    ,正答率 REAL
                    ,CreateDatetime TEXT
                );
                CREATE INDEX IF NOT EXISTS student_000 ON 生徒(生徒ID);
                CREATE INDEX IF NOT EXISTS student_002 ON 生徒(クラスID);
                ";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // 生徒解答 テーブルの構築
                sql = $@"
                CREATE TABLE IF NOT EXISTS 生徒解答
                (
                    生徒ID TEXT
                    ,クラスID TEXT
                    ,設問ID TEXT
                    ,対象書籍 TEXT
                    ,大項目コード TEXT
                    ,採点 INTEGER
                    ,生徒解答 TEXT
                    ,解答選択肢位置 INTEGER
                    ,CreateDatetime TEXT
                );
                CREATE INDEX IF NOT EXISTS studentAns_000 ON 生徒解答(生徒ID);
                CREATE INDEX IF NOT EXISTS studentAns_001 ON 生徒解答(設問ID);
                CREATE INDEX IF NOT EXISTS studentAns_003 ON 生徒解答(対象書籍);
                ";
                // The import does not write 対象書籍 or 大項目コード in 生徒解答; they stay NULL until
                // UpdateTables copies them from ヘッダ and 設問.
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // 大項目マスタ・小項目マスタ テーブルの構築（書籍のマスタデータのため作業テーブルと違い削除しない）
                sql = $@"
                CREATE TABLE IF NOT EXISTS 大項目マスタ
                (
                    対象書籍 TEXT
                    ,大項目コード TEXT
                    ,大項目名称 TEXT
                    ,PRIMARY KEY (対象書籍, 大項目コード)
                );
                CREATE TABLE IF NOT EXISTS 小項目マスタ
                (
                    対象書籍 TEXT
                    ,大項目コード TEXT
                    ,小項目コード TEXT
                    ,小項目名称 TEXT
                    ,基本応用ラベル TEXT
                    ,解説文 TEXT
                    ,PRIMARY KEY (対象書籍, 大項目コード, 小項目コード)
                );
                ";
                // The views join these masters with LEFT JOIN, so a code with no master row still
                // appears, with NULL names.
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // レポート用ビューの構築（提出済の生徒(ステータス=1)とその解答のみを集計する）
                sql = $@"
                -- 正答率の10点刻みの得点範囲ごとの人数（人数0の範囲も出力）
                CREATE VIEW IF NOT EXISTS VIEW_01校内度数分布 AS
                WITH RECURSIVE 得点帯(帯) AS
                (
                    SELECT 0
                    UNION ALL
                    SELECT 帯 + 1 FROM 得点帯 WHERE 帯 < 9
                )
                SELECT
                    CASE WHEN 帯 = 9 THEN '90-100' ELSE (帯 * 10) || '-' || (帯 * 10 + 9) END 得点範囲
                    ,(SELECT COUNT(*) FROM 生徒 s WHERE s.ステータス=1 AND MIN(CAST(s.正答率 / 10 AS INTEGER), 9)=帯) 人数
                FROM 得点帯
                ORDER BY 帯;

                CREATE VIEW IF NOT EXISTS VIEW_02項目別正答率_全校 AS
                SELECT
                    sk.大項目コード
                    ,m.大項目名称
                    ,SUM(sk.採点) 全校得点数
                    ,COUNT(*) 全校回答数
                    ,ROUND(CAST(SUM(sk.採点) AS REAL) * 100 / COUNT(*), 2) 全校正答率
                FROM 生徒解答 sk
                LEFT JOIN 大項目マスタ m ON m.対象書籍=sk.対象書籍 AND m.大項目コード=sk.大項目コード
                WHERE sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                GROUP BY sk.大項目コード
                ORDER BY sk.大項目コード;

                CREATE VIEW IF NOT EXISTS VIEW_02項目別正答率_クラス別 AS
                SELECT
                    sk.クラスID
                    ,sk.大項目コード
                    ,m.大項目名称
                    ,SUM(sk.採点) クラス得点数
                    ,COUNT(*) クラス回答数
                    ,ROUND(CAST(SUM(sk.採点) AS REAL) * 100 / COUNT(*), 2) クラス正答率
                FROM 生徒解答 sk
                LEFT JOIN 大項目マスタ m ON m.対象書籍=sk.対象書籍 AND m.大項目コード=sk.大項目コード
                WHERE sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                GROUP BY sk.クラスID, sk.大項目コード
                ORDER BY sk.クラスID, sk.大項目コード;

                -- 設問ごとの選択肢別の解答人数
                CREATE VIEW IF NOT EXISTS VIEW_03文法問題別正答率_全校 AS
                SELECT
                    q.問題番号Q2
                    ,q.問題正答位置
                    ,COUNT(CASE WHEN sk.解答選択肢位置=1 THEN 1 END) 選択肢別人数1
                    ,COUNT(CASE WHEN sk.解答選択肢位置=2 THEN 1 END) 選択肢別人数2
                    ,COUNT(CASE WHEN sk.解答選択肢位置=3 THEN 1 END) 選択肢別人数3
                    ,COUNT(CASE WHEN sk.解答選択肢位置=4 THEN 1 END) 選択肢別人数4
                    ,m.大項目名称
                    ,n.小項目名称
                    ,n.基本応用ラベル
                    ,n.解説文
                FROM 設問 q
                LEFT JOIN 生徒解答 sk ON sk.設問ID=q.設問ID AND sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                LEFT JOIN 大項目マスタ m ON m.対象書籍=q.対象書籍 AND m.大項目コード=q.大項目コード
                LEFT JOIN 小項目マスタ n ON n.対象書籍=q.対象書籍 AND n.大項目コード=q.大項目コード AND n.小項目コード=q.小項目コード
                GROUP BY q.設問ID
                ORDER BY q.問題番号Q2;

                CREATE VIEW IF NOT EXISTS VIEW_03文法問題別正答率_クラス別 AS
                SELECT
                    h.クラス
                    ,q.問題番号Q2
                    ,q.問題正答位置
                    ,COUNT(CASE WHEN sk.解答選択肢位置=1 THEN 1 END) 選択肢別人数1
                    ,COUNT(CASE WHEN sk.解答選択肢位置=2 THEN 1 END) 選択肢別人数2
                    ,COUNT(CASE WHEN sk.解答選択肢位置=3 THEN 1 END) 選択肢別人数3
                    ,COUNT(CASE WHEN sk.解答選択肢位置=4 THEN 1 END) 選択肢別人数4
                    ,m.大項目名称
                    ,n.小項目名称
                    ,n.基本応用ラベル
                    ,n.解説文
                FROM 設問 q
                INNER JOIN ヘッダ h ON h.ヘッダID=q.ヘッダID
                LEFT JOIN 生徒解答 sk ON sk.設問ID=q.設問ID AND sk.クラスID=h.クラスID AND sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                LEFT JOIN 大項目マスタ m ON m.対象書籍=q.対象書籍 AND m.大項目コード=q.大項目コード
                LEFT JOIN 小項目マスタ n ON n.対象書籍=q.対象書籍 AND n.大項目コード=q.大項目コード AND n.小項目コード=q.小項目コード
                GROUP BY h.クラスID, q.設問ID
                ORDER BY h.クラス, q.問題番号Q2;

                CREATE VIEW IF NOT EXISTS VIEW_05学籍番号順スコア AS
                SELECT 学籍番号, 生徒名, 正答数, 正答率
                FROM 生徒
                WHERE ステータス=1;

                CREATE VIEW IF NOT EXISTS VIEW_07生徒向け成績表 AS
                SELECT
                    sk.生徒ID
                    ,q.問題番号Q2
                    ,sk.解答選択肢位置
                    ,sk.採点
                    ,m.大項目名称
                    ,n.小項目名称
                    ,n.基本応用ラベル
                    ,n.解説文
                FROM 生徒解答 sk
                INNER JOIN 設問 q ON q.設問ID=sk.設問ID
                LEFT JOIN 大項目マスタ m ON m.対象書籍=q.対象書籍 AND m.大項目コード=q.大項目コード
                LEFT JOIN 小項目マスタ n ON n.対象書籍=q.対象書籍 AND n.大項目コード=q.大項目コード AND n.小項目コード=q.小項目コード
                WHERE sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                ORDER BY sk.生徒ID, q.問題番号Q2;

                -- 生徒の大項目別正答率と全校正答率
                CREATE VIEW IF NOT EXISTS VIEW_07生徒向け成績表_グラフデータ AS
                SELECT
                    sk.生徒ID
                    ,z.大項目名称
                    ,ROUND(CAST(SUM(sk.採点) AS REAL) * 100 / COUNT(*), 2) 正答率
                    ,z.全校正答率
                FROM 生徒解答 sk
                INNER JOIN VIEW_02項目別正答率_全校 z ON z.大項目コード=sk.大項目コード
                WHERE sk.生徒ID IN (SELECT 生徒ID FROM 生徒 WHERE ステータス=1)
                GROUP BY sk.生徒ID, sk.大項目コード
                ORDER BY sk.生徒ID, sk.大項目コード;
                ";
                // VIEW_01 always yields ten rows from the recursive CTE's bands 0 to 9. A
                // submitted student lands in band MIN(CAST(正答率/10 AS INTEGER), 9): 85.0 gives 8,
                // shown as '80-89', and 100 gives 10, clamped to 9 and counted in '90-100'. A NULL
                // 正答率 matches no band, so the counts depend on UpdateTables having run.
                using (var command = new SQLiteCommand(sql, connection))
                {
                    // Every view keeps only students with ステータス=1 and their answers. In VIEW_03,
                    // an answer whose 解答選択肢位置 is -1 falls in none of the four columns, and
                    // questions without answers stay with zero counts. The graph view takes 全校正答率
                    // from VIEW_02 for the same 大項目コード; both rates use the same formula, e.g. 30
                    // correct of 40 gives 75.0.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the file twice: a first pass only to get the suffix add_class, then the full
        /// parse. All inserts share one transaction, so an exception anywhere, such as the metadata
        /// check in ProcessQuestions, leaves it uncommitted and the file adds no rows.
        /// </summary>
        public static void ImportCsvToDatabase(string csvFilePath, string connectionString)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    // ヘッダにクラスIDを書き込むためテスト名を先取得しておく
                    string add_class = "";
                    using (var reader = new StreamReader(csvFilePath))
                    {
                        for (int i = 0; i < 15 && reader.ReadLine() != null; i++) { }

                        // add_class is the first two digits of the first 【digits】 group in column
                        // 7 of that line. Without such a group the list is empty, [0] throws, and
                        // the import stops.
                        add_class = ExtractNumberStrings(logic.CsvLineParser.MakeArrayFromCsvLine(reader.ReadLine())[7])[0];
                    }

                    // 不要行を読み捨て後に関係者を取得し各テーブルを更新
                    using (var reader = new StreamReader(csvFilePath))
                    {
                        // ヘッダ
                        int count = 0;
                        // headerData[n] holds the second column of header line n, counted from 0.
                        // A line with fewer than two columns gives "", and entries after an early
                        // end of file stay null.
                        string[] headerData = new string[15];
                        for (; count < 15; count++)
                        {
                            string line = reader.ReadLine();
                            if (line is null)
                            {
                                break;
                            }
                            var parts = logic.CsvLineParser.MakeArrayFromCsvLine(line);
                            if (parts.Count >= 2)
                            {
                                headerData[count] = parts[1];
                            }
                            else
                            {
                                headerData[count] = ""; // 空の場合は空文字を追加
                            }
                        }
                        // Index 4 is what gets written to 対象書籍 and also goes into both hashes
                        // below, so the same file content with a different add_class yields
                        // different IDs.
                        headerData[4] += add_class; // テスト名にクラス名を追加
                        // headerId identifies a test by indexes 3 and 4; classId also adds index 8
                        // (クラス). Classes taking the same test therefore share one headerId and one
                        // set of 設問 rows.
                        string headerId = GenerateHash(new string[] { headerData[3], headerData[4] });
                        string classId = GenerateHash(new string[] { headerData[3], headerData[4], headerData[8] });
                        // The returned array is not used here.
                        ProcessHeader(headerId, classId, headerData, connection);

                        // 設問
                        List<List<string>> questionLines = new List<List<string>>();
                        // count continues from 15, so this reads at most four lines into
                        // questionLines[0..3], and ProcessQuestions indexes all four rows.
                        for (; count < 19; count++)
                        {
                            string line = reader.ReadLine();
                            if (line is null)
                            {
                                break;
                            }
                            questionLines.Add(logic.CsvLineParser.MakeArrayFromCsvLine(line));
                        }
                        // The result maps each question ID to its choice string in column order;
                        // ProcessStudentAnswer depends on that order.
                        var questionOrdDict = ProcessQuestions(headerId, questionLines, connection);

                        // ループの脱出時にリーダーが次の目的で取得したデータを無効にしてしまいイテレーションが進んでしまうため、3行めのチェックを行う
                        if (count == 19 && reader.ReadLine() != null) { count++; }

                        // 生徒＋生徒解答
                        for (string line; (line = reader.ReadLine()) != null; count++)
                        {
                            // Each remaining line is one student: columns 0 to 5 feed 生徒, and the
                            // pairs from column 6 feed 生徒解答, both under the same classId.
                            var parts = logic.CsvLineParser.MakeArrayFromCsvLine(line);

                            // 生徒テーブルの更新
                            ProcessStudent(classId, parts, connection);

                            // 生徒解答テーブルの更新
                            ProcessStudentAnswer(classId, questionOrdDict, parts, connection);
                        }
                    }

                    // Reached only after every line has been processed, so a partly read file
                    // never commits.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts the header only when no row with this classId exists, so importing a class's
        /// file again keeps the first header. Indexes 2 and 7 are not stored, and headerData is
        /// returned unchanged.
        /// </summary>
        private static string[] ProcessHeader(string headerId, string classId, string[] headerData, SQLiteConnection connection)
        {
            // クエリ組み立て
            var selectCommand = new SQLiteCommand("SELECT COUNT(*) FROM ヘッダ WHERE クラスID = @クラスID", connection);
            selectCommand.Parameters.AddWithValue("@クラスID", classId);
            // COUNT(*) comes back from ExecuteScalar as a 64-bit integer, which the cast expects.
            var exists = (long)selectCommand.ExecuteScalar() > 0;
            selectCommand.Dispose();

            if (!exists) // 既に同じクラスのデータが登録されていない場合登録
            {
                string insertSql = @"
            INSERT INTO ヘッダ (ヘッダID, クラスID, タイトル行, 出力日時, テスト名, 対象書籍, コメント, 出題数, クラス, 配信開始日時, 配信終了日時, 解答者数, クラスの人数, 正答率, 配信登録者, CreateDatetime)
            VALUES (@ヘッダID, @クラスID, @タイトル行, @出力日時, @テスト名, @対象書籍, @コメント, @出題数, @クラス, @配信開始日時, @配信終了日時, @解答者数, @クラスの人数, @正答率, @配信登録者, @CreateDatetime);";

                using (var insertCommand = new SQLiteCommand(insertSql, connection))
                {
                    insertCommand.Parameters.AddWithValue("@ヘッダID", headerId);
                    insertCommand.Parameters.AddWithValue("@クラスID", classId);
                    insertCommand.Parameters.AddWithValue("@タイトル行", headerData[0]);
                    insertCommand.Parameters.AddWithValue("@出力日時", headerData[1]);
                    insertCommand.Parameters.AddWithValue("@テスト名", headerData[3]);
                    insertCommand.Parameters.AddWithValue("@対象書籍", headerData[4]);
                    insertCommand.Parameters.AddWithValue("@コメント", headerData[5]);
                    // 出題数
                    if (int.TryParse(Regex.Replace(headerData[6], @"問$", ""), out int testCount))
                    {
                        // A trailing "問" is removed before parsing, so "20問" stores 20.
                        insertCommand.Parameters.AddWithValue("@出題数", testCount);
                    }
                    else
                    {
                        insertCommand.Parameters.AddWithValue("@出題数", DBNull.Value); // 数値でない場合はNULL
                    }

                    insertCommand.Parameters.AddWithValue("@クラス", headerData[8]);
                    // 配信開始日時
                    insertCommand.Parameters.AddWithValue("@配信開始日時", GetNormalizedDate(headerData[9]));

                    // 配信終了日時
                    insertCommand.Parameters.AddWithValue("@配信終了日時", GetNormalizedDate(headerData[10]));
                    // These values go in as text; the INTEGER columns convert numeric text through
                    // SQLite type affinity, while 正答率 stays text.
                    insertCommand.Parameters.AddWithValue("@解答者数", headerData[11]);
                    insertCommand.Parameters.AddWithValue("@クラスの人数", headerData[12]);
                    insertCommand.Parameters.AddWithValue("@正答率", headerData[13]);
                    insertCommand.Parameters.AddWithValue("@配信登録者", headerData[14]);
                    // Local time of the import, not a value from the CSV.
                    insertCommand.Parameters.AddWithValue("@CreateDatetime", DateTime.Now);

                    insertCommand.ExecuteNonQuery();
                }
            }
            return headerData;
        }

        /// <summary>
        /// Walks column pairs from column 6: columns 6–7 are the first question, 8–9 the second,
        /// and so on. For the pair starting at i, column i of rows 0 and 1, together with headerId,
        /// forms the question ID, and row 2 holds the in-class rate. Column i+1 holds the Q1 text,
        /// Q2 text, choice string and correct answer in rows 0 to 3.
        /// </summary>
        private static OrderedDictionary<string, string> ProcessQuestions(string headerId, List<List<string>> questionLines, SQLiteConnection connection)
        {
            OrderedDictionary<string, string> questionOrdDict = new OrderedDictionary<string, string>();

            for (int i = 6; i < questionLines[0].Count; i += 2)
            {
                string classCorrectRate = questionLines[2][i]; // クラス内正答率

                string questionId = GenerateHash(new string[] { headerId, questionLines[0][i], questionLines[1][i] });

                // 処理前に該当問題が追加済みかをチェック
                var selectCommand = new SQLiteCommand("SELECT COUNT(*) FROM 設問 WHERE 設問ID = @設問ID", connection);
                selectCommand.Parameters.AddWithValue("@設問ID", questionId);
                var exists = (long)selectCommand.ExecuteScalar();
                selectCommand.Dispose();

                // Added before the existence check, so a question already stored by another class
                // still takes its slot; otherwise the student answer pairs would shift against the
                // question list. If two columns hash to the same ID, the second only replaces the
                // value and the list gets shorter.
                questionOrdDict.Add(questionId, questionLines[2][i + 1]);

                // 差分登録（存在しないレコードのみを登録）
                if (exists <= 0)
                {
                    string insertSql = $@"
            INSERT INTO  設問 (設問ID, ヘッダID, 問題文Q1文字列, 大項目コード, 問題番号Q2, 問題文Q2文字列, 小項目コード, 問題選択肢文字列, クラス内正答率, 問題正答文字列, 問題正答位置, CreateDatetime)
            VALUES (@設問ID, @ヘッダID, @問題文Q1文字列, @大項目コード, @問題番号Q2, @問題文Q2文字列, @小項目コード, @問題選択肢文字列, @クラス内正答率, @問題正答文字列, @問題正答位置, @CreateDatetime);";

                    using (var insertCommand = new SQLiteCommand(insertSql, connection))
                    {
                        insertCommand.Parameters.AddWithValue("@設問ID", questionId);
                        insertCommand.Parameters.AddWithValue("@ヘッダID", headerId);
                        insertCommand.Parameters.AddWithValue("@問題文Q1文字列", questionLines[0][i + 1]);

                        // The Q2 text must yield exactly three two-digit pieces: "【010203】" gives
                        // "01", "02" and "03" for 問題番号Q2, 大項目コード and 小項目コード. Any other count
                        // throws and rolls back the file. The check runs only for questions not
                        // yet stored.
                        var metadataCodes = ExtractNumberStrings(questionLines[1][i + 1]);
                        // metadataCodes.Countが3（メタデータが6桁）の場合登録する
                        if (metadataCodes.Count == 3)
                        {
                            insertCommand.Parameters.AddWithValue("@問題番号Q2", metadataCodes[0]);
                            insertCommand.Parameters.AddWithValue("@大項目コード", metadataCodes[1]);
                            insertCommand.Parameters.AddWithValue("@小項目コード", metadataCodes[2]);
                        }
                        else
                        {
                            throw new TestLogReportException("問題番号Q2のメタデータ桁数が6桁ではありません。");
                        }
                        insertCommand.Parameters.AddWithValue("@問題文Q2文字列", questionLines[1][i + 1]);
                        insertCommand.Parameters.AddWithValue("@クラス内正答率", classCorrectRate);
                        insertCommand.Parameters.AddWithValue("@問題選択肢文字列", questionLines[2][i + 1]);
                        insertCommand.Parameters.AddWithValue("@問題正答文字列", questionLines[3][i + 1]);
                        // The 1-based position of the correct answer within the choice string, or
                        // -1 when it equals no choice exactly.
                        insertCommand.Parameters.AddWithValue("@問題正答位置", GetSelectionPosition(questionLines[2][i + 1], questionLines[3][i + 1]));


                        insertCommand.Parameters.AddWithValue("@CreateDatetime", DateTime.Now);

                        insertCommand.ExecuteNonQuery();
                    }
                }
            }
            return questionOrdDict;
        }

        /// <summary>
        /// Each call inserts a new row without an existence check, so importing the same file twice
        /// stores each student twice. 正答率 stays NULL until UpdateTables computes it.
        /// </summary>
        private static void ProcessStudent(string classId, List<string> parts, SQLiteConnection connection)
        {
            string insertSql = @"
        INSERT INTO 生徒 (生徒ID, クラスID, 生徒コード, 学籍番号, 生徒名, テスト提出日時, ステータス, 正答数, CreateDatetime)
        VALUES (@生徒ID, @クラスID, @生徒コード, @学籍番号, @生徒名, @テスト提出日時, @ステータス, @正答数, @CreateDatetime);";

            // The hash of classId followed by 生徒コード. ProcessStudentAnswer computes it the same
            // way, so answers match their student row.
            var studentId = GenerateHash(new string[] { classId, parts[0] });

            using (var insertCommand = new SQLiteCommand(insertSql, connection))
            {
                insertCommand.Parameters.AddWithValue("@生徒ID", studentId);
                insertCommand.Parameters.AddWithValue("@クラスID", classId);
                insertCommand.Parameters.AddWithValue("@生徒コード", parts[0]);
                insertCommand.Parameters.AddWithValue("@学籍番号", parts[1]);
                insertCommand.Parameters.AddWithValue("@生徒名", parts[2]);
                insertCommand.Parameters.AddWithValue("@テスト提出日時", parts[3]);
                // Only the exact text "提出済" counts as submitted (1), and every report view filters
                // on that value.
                insertCommand.Parameters.AddWithValue("@ステータス", parts[4] == "提出済" ? 1 : 0);

                // 正答数のパース
                if (int.TryParse(parts[5], out int correctAnswers))
                {
                    insertCommand.Parameters.AddWithValue("@正答数", correctAnswers);
                }
                else
                {
                    insertCommand.Parameters.AddWithValue("@正答数", 0); // パース失敗時は0を挿入
                }


                insertCommand.Parameters.AddWithValue("@CreateDatetime", DateTime.Now);

                insertCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The nth answer pair, columns 6+2n and 7+2n, belongs to the nth question ID through
        /// counter. A row with more pairs than questions makes GetKey throw
        /// ArgumentOutOfRangeException; a row with fewer pairs simply inserts fewer answers.
        /// </summary>
        private static void ProcessStudentAnswer(string classId, OrderedDictionary<string, string> questionOrdDict, List<string> parts, SQLiteConnection connection)
        {
            int counter = 0;

            for (int i = 6; i < parts.Count; i += 2)
            {
                string insertSql = @"
            INSERT INTO 生徒解答 (生徒ID, クラスID, 設問ID, 採点, 解答選択肢位置, 生徒解答, CreateDatetime)
            VALUES (@生徒ID, @クラスID, @設問ID, @採点, @解答選択肢位置, @生徒解答, @CreateDatetime);";

                var studentId = GenerateHash(new string[] { classId, parts[0] });

                using (var insertCommand = new SQLiteCommand(insertSql, connection))
                {
                    insertCommand.Parameters.AddWithValue("@生徒ID", studentId);
                    insertCommand.Parameters.AddWithValue("@クラスID", classId);
                    insertCommand.Parameters.AddWithValue("@設問ID", questionOrdDict.GetKey(counter));
                    // Only the exact mark "〇" scores 1; any other text, including empty, scores 0.
                    insertCommand.Parameters.AddWithValue("@採点", parts[i] == "〇" ? 1 : 0);
                    // The position of the student's answer within that question's choices,
                    // comparable with 問題正答位置; an answer matching no choice stores -1.
                    insertCommand.Parameters.AddWithValue("@解答選択肢位置", LogCsvToSQLiteConverter.GetSelectionPosition(questionOrdDict.GetValue(questionOrdDict.GetKey(counter)), parts[i + 1]));
                    insertCommand.Parameters.AddWithValue("@生徒解答", parts[i + 1]);

                    insertCommand.Parameters.AddWithValue("@CreateDatetime", DateTime.Now);

                    insertCommand.ExecuteNonQuery();
                }
                counter++;
            }
        }

        // 文字列のハッシュ値を求める
        private static string GenerateHash(string[] data)
        {
            // The parts are joined with no separator, so the ID depends only on the joined text;
            // ("ab","c") and ("a","bc") hash alike, and null parts count as empty. The result is
            // 64 lowercase hex characters, two per byte.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                string input = String.Join("", data);
                byte[] hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

                // ハッシュ値を16進数文字列に変換
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    builder.Append(hashBytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }


        /// <summary>入力文字列に数列があれば位置順に2文字ごとに分割しリスト状にする</summary>
        /// <param name="input">入力文字列</param>
        /// <returns>数列を含んでいれば2文字ごとに分割後のリスト</returns>
        private static List<string> ExtractNumberStrings(string input)
        {
            // Every 【2–6 digit】 group is split into two-character pieces in order, all in one
            // list: "【0102】x【03】" gives "01", "02", "03". No group gives an empty list.
            List<string> result = new List<string>();

            // 【数、】が存在する場合
            foreach (Match match in Regex.Matches(input, @"【(\d{2,6})】"))
            {
                string numberStr = match.Groups[1].Value;
                for (int i = 0; i < numberStr.Length; i += 2)
                {
                    result.Add(numberStr.Substring(i, 2));
                }
            }

            return result;
        }

        /// <summary>問題の正答位置を返す</summary>
        /// <param name="selectionStr">問題の選択肢文字列</param>
        /// <param name="answer">問題の答え文字列</param>
        /// <returns></returns>
        public static int GetSelectionPosition(string selectionStr, string answer)
        {
            // Choices are separated by the full-width slash '／' and compared by exact equality;
            // the first match wins. "A／B／C" with "B" returns 2.
            string[] selections = selectionStr.Split('／');
            for (int i = 0; i < selections.Length; i++)
            {
                if (selections[i] == answer)
                {
                    return i + 1; // 正答選択肢を解答選択肢位置として返す
                }
            }
            return -1; // 一致する正答が存在しない
        }

        /// <summary>日付の文字列を変換する</summary>
        /// <param name="strSource">入力文字列</param>
        /// <returns>先頭が0埋めの"00:00:00"付きの日付文字列</returns>
        public static string GetNormalizedDate(string strSource)
        {
            // Only a leading year/month/day (four digits, then one or two, then one or two) is
            // recognised. Anything after it, such as a time, is replaced by 00:00:00, and month
            // and day are zero-padded, so 4 and 5 become 04 and 05. Input that does not match
            // comes back unchanged.
            string pattern = @"^(\d{4})/(\d{1,2})/(\d{1,2}).*$";
            return Regex.Replace(strSource, pattern, m =>
            {
                return $"{m.Groups[1].Value}-{m.Groups[2].Value.PadLeft(2, '0')}-{m.Groups[3].Value.PadLeft(2, '0')} 00:00:00";
            });
        }

        /// <summary> 要素が登録された順序を管理する辞書クラス </summary>
        internal class OrderedDictionary<TKey, TValue>
        {
            /// <summary>辞書クラスの実態</summary>
            private Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

            /// <summary>登録順を記録するリスト</summary>
            private List<TKey> _keys = new List<TKey>();

            /// <summary>要素が登録された順序を管理する辞書クラスのコンストラクタ</summary>
            public OrderedDictionary()
            {
            }

            /// <summary>要素を登録する。 存在しない場合、新規キーのため登録順配列に追加</summary>
            /// <param name="key">辞書のキー</param>
            /// <param name="value">辞書の値</param>
            public void Add(TKey key, TValue value)
            {
                // 新しいキーの場合、登録順リストに追加
                if (!_dictionary.ContainsKey(key))
                {
                    // A repeated key keeps its first position and only its value is replaced, so
                    // the key list can be shorter than the number of Add calls.
                    _keys.Add(key);
                }
                _dictionary[key] = value;
            }

            /// <summary>入力されたキーに対する値を返す</summary>
            /// <param name="key">辞書のキー</param>
            /// <returns>入力されたキーと一致する辞書の値</returns>
            /// <exception cref="KeyNotFoundException">キーが存在しない場合発火</exception>
            public TValue GetValue(TKey key)
            {
                // The lookup goes by key only; registration order plays no part here.
                TValue value;
                if (_dictionary.TryGetValue(key, out value))
                {
                    return value;
                }
                throw new KeyNotFoundException("The key was not found.");
            }

            /// <summary>入力されたインデックスに対するキーを返す</summary>
            /// <param name="index">辞書キーの順序管理リストの添え字</param>
            /// <returns>入力されたインデックスに対するキー</returns>
            /// <exception cref="ArgumentOutOfRangeException">存在しないインデックスが入力された場合発火</exception>
            public TKey GetKey(int index)
            {
                // index counts keys in first-registration order, starting at 0.
                if (index >= 0 && index < _keys.Count)
                {
                    return _keys[index];
                }
                throw new ArgumentOutOfRangeException("Index was out of range.");
            }
        }
    }
}
