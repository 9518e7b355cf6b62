/*
 * Reads commands from standard input, one report per line, and exits when input ends. Report
 * parses each line into one of four MES reports and waits for it to finish, so reports go out in
 * input order. Main prints the usage text when Report returns false. Init comes before any report,
 * and Term only runs after the database has drained or 15 seconds have passed.
 */
using Hermes.Data;
using Hermes.Mes;
using System;
using System.Threading;

namespace Hermes.Example
{
    /// <summary>
    /// Does the machine program's part: Init, one report a line of standard input, then Term.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: dut LOT SPECS RESULT ADJUST_COUNT DURATION | status N | error CODE TEXT | param N";

        private static void Main()
        {
            var mes = new SyMesManager();
            mes.Init();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!Report(mes, line))
                {
                    Console.WriteLine(Usage);
                }
            }
            var until = DateTime.Now.AddSeconds(15);
            int pending;
            // Polls every 200 ms while any row is still not complete. pending keeps the last count
            // read, so the printed figure is 0 when everything was taken, or the count left at the
            // deadline.
            while ((pending = IoC.DataAccessor.GetAllMesInfos().Result.Count) > 0 && DateTime.Now < until)
            {
                Thread.Sleep(200);
            }
            Console.WriteLine($"{pending} pending");
            mes.Term();
        }

        private static bool Report(SyMesManager mes, string line)
        {
            // RemoveEmptyEntries treats a run of spaces as one separator, so "dut L1 SP1 DONE 2
            // 30" gives six words. A blank line gives none and falls through to false.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int number, duration;
            DUTStateEnum result;
            // Enum.TryParse is case-sensitive here and also accepts a number, so "2" parses as
            // FAIL.
            if (words.Length == 6 && words[0] == "dut" && Enum.TryParse(words[3], out result)
                && int.TryParse(words[4], out number) && int.TryParse(words[5], out duration))
            {
                // Wait blocks until the report is done. A failed report surfaces here as an
                // AggregateException that nothing catches.
                mes.DutFinished(DateTime.Now, words[1], words[2], result, number, duration).Wait();
            }
            else if (words.Length == 2 && words[0] == "status" && int.TryParse(words[1], out number))
            {
                mes.CreatDeviceStatus(number).Wait();
            }
            else if (words.Length >= 3 && words[0] == "error")
            {
                // Joins the words from the third on with single spaces, so "error E7 motor
                // stalled" sends code E7 and text "motor stalled".
                mes.CreatErrorInfo(words[1], string.Join(" ", words, 2, words.Length - 2)).Wait();
            }
            else if (words.Length == 2 && words[0] == "param" && int.TryParse(words[1], out number))
            {
                mes.CreatParameterInfo(number).Wait();
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
