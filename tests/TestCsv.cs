/*
 * Supplies per-test temp folders and CSV files in the layout the importer reads: a header block,
 * three question lines, a column header line, then one line per student. WriteTwoClasses gives the
 * shared two-class data set that the import, form and report tests assert against.
 */
using System;
using System.IO;
using Xunit;

// 先生向けレポートは静的な状態を持つため、テストは順番に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace renmeVio.Tests
{
    /// <summary>テストごとの作業フォルダとテスト用CSV</summary>
    internal static class TestCsv
    {
        internal static string NewFolder()
        {
            // A GUID in N format gives each call a new folder name without hyphens, so tests do
            // not share a database or output files.
            string folder = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "renmeVioTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// 3問のテストのCSV。問1は大項目01・小項目01（正答3番目）、問2は大項目01・小項目02（正答2番目）、
        /// 問3は大項目02・小項目01（正答3番目）。問2のメタデータは引数で差し替えられる
        /// </summary>
        internal static void Write(string path, string className, string book, string q2Meta, params string[] students)
        {
            // The question lines start with six empty fields, so each question lines up with its
            // mark and answer pair after the six student fields: code, number, name, submit time,
            // status and correct count. Lines are joined with \n only.
            string header = string.Join("\n",
                "タイトル,小テスト結果",
                "出力日時,2026/07/10 12:00",
                "",
                "テスト名,単元テスト1",
                "対象書籍," + book,
                "コメント,",
                "出題数,3問",
                "",
                "クラス," + className,
                "配信開始日時,2026/7/1 9:00",
                "配信終了日時,2026/7/8 9:00",
                "解答者数,2",
                "クラスの人数,3",
                "正答率,60%",
                "配信登録者,山田",
                ",,,,,,問1,【05】空所に入る語を選べ,問2,\"語順, 並べ替え\",問3,前置詞",
                ",,,,,,設問1,【010101】I ___ to school yesterday.,設問2,【" + q2Meta + "】They ___ students.,設問3,【030201】See you ___ noon.",
                ",,,,,,正答率50%,go／goes／went／gone,正答率60%,is／are／am／be,正答率70%,in／on／at／to",
                ",,,,,,正答,went,正答,are,正答,at",
                "生徒コード,学籍番号,生徒名,テスト提出日時,ステータス,正答数,採点,解答");
            File.WriteAllText(path, header + "\n" + string.Join("\n", students) + "\n");
        }

        /// <summary>1組と2組の2クラス分のCSVを書く。2組の2001は全問正解のまま未提出</summary>
        internal static void WriteTwoClasses(string folder)
        {
            Write(Path.Combine(folder, "class1.csv"), "1組", "総合英語", "020102",
                "S101,1001,青木,2026/7/2 10:00,提出済,2,〇,went,×,is,〇,at",
                "S102,1002,伊藤,2026/7/2 10:05,提出済,3,〇,went,〇,are,〇,at");
            // In class 2, S201 is unsubmitted with an empty submit time but all three answers
            // right, which lets tests see that it is left out of ranks and reports.
            Write(Path.Combine(folder, "class2.csv"), "2組", "総合英語", "020102",
                "S201,2001,上田,,未提出,3,〇,went,〇,are,〇,at",
                "S202,2002,江藤,2026/7/3 11:00,提出済,1,×,go,×,am,〇,at",
                "S203,2003,小川,2026/7/3 11:30,提出済,2,〇,went,〇,are,×,on");
        }
    }
}
