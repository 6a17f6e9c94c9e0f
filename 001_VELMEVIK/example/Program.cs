/*
 * Fills the Goods.rtf template with a small stock list and writes the report to the path given as
 * the only argument. Table and column names in the DataSet are what the template's markers refer
 * to: Report holds the heading row, and Item holds one row per line of goods. Exit code 2 means
 * wrong arguments, 1 means an error whose text comes back through sErr, and 0 means success.
 */
using System;
using System.Data;
using System.IO;
using VELMEVIK;

namespace VELMEVIK.Example
{
    /// <summary>
    /// Заполняет шаблон Goods.rtf списком товаров и пишет отчёт в файл, указанный в командной строке
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Укажите имя создаваемого файла .rtf");
                return 2;
            }
            DataSet ds = new DataSet();
            DataTable report = ds.Tables.Add("Report");
            report.Columns.Add("Title");
            report.Rows.Add("Остатки на складе");
            DataTable item = ds.Tables.Add("Item");
            item.Columns.Add("Name");
            item.Columns.Add("Qty");
            item.Rows.Add("Бумага офисная", "12");
            item.Rows.Add("Скрепки", "300");
            item.Rows.Add("Папка-регистратор", "25");

            // The template is looked up beside the executable, not in the current directory.
            string pattern = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Goods.rtf");
            string sErr = null;
            if (RtfFromPattern.GenerateRtfFile(pattern, ds, args[0], ref sErr) < 0)
            {
                Console.WriteLine(sErr);
                return 1;
            }
            Console.WriteLine("Отчёт записан: " + args[0]);
            return 0;
        }
    }
}
