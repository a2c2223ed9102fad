/*
 * Appends HTML log entries to log.html, resolved against the current working directory: each entry
 * is a paragraph with a local timestamp and a colored span or table, and values that are not
 * strings are rendered with SharpCodec.viewify. All writes go through Log, which serializes them
 * with Lock and reports its own failures only to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenlaRel
{
    internal class Logger
    {
        /// <summary>
        /// Public, so any other code that locks it also holds off logging.
        /// </summary>
        public static object Lock = new object();
        static string logFilePath = "log.html";

        public static void LogError(object message)
        {
            if (!(message is string)) message = SharpCodec.viewify(message);
            Log("<span  style=\"color:red;white-space: pre-wrap;\">" + message + "</span>");
        }

        public static void LogInfo(object message)
        {
            if (!(message is string)) message = SharpCodec.viewify(message);

            Log("<span  style=\"color:blue;white-space: pre-wrap;\">" + message + "</span>");

        }

        public static void LogWarning(string message)
        {
            if (message == null) message = SharpCodec.viewify(message);
            Log("<span  style=\"color:orange;white-space: pre-wrap;\">" + message + "</span>");
        }

        /// <summary>
        /// One row per key with its rendered value, in the dictionary's enumeration order.
        /// </summary>
        public static void LogTable(Dictionary<string, object> table)
        {
            string content = "<table style=\"border-collapse: collapse; border: 1px solid #aaa;\"><thead style=\"backgroud-color:rgba(160, 160, 172, 0.2);\"><tr><th style=\"border: 1px solid #aaa;\">(index)</th><th style=\"border: 1px solid #aaa;\">Value</th></tr></thead><tbody>";
            foreach (var item in table)
            {
                content += "<tr><td style=\"border: 1px solid #ddd;\">" + item.Key + "</td><td style=\"border: 1px solid #ddd;white-space: pre-wrap;\">" + SharpCodec.viewify(item.Value) + "</td></tr>";
            }

            content +=  "</tbody></table>";
          
            Log(content); 
          
        }

        /// <summary>
        /// Rows are numbered from 0 by array position.
        /// </summary>
        public static void LogTable(object[] table)
        {
            string content = "<table style=\"border-collapse: collapse; border: 1px solid #aaa;\"><thead style=\"backgroud-color:rgba(160, 160, 172, 0.2);\"><tr><th style=\"border: 1px solid #aaa;\">(index)</th><th style=\"border: 1px solid #aaa;\">Value</th></tr></thead><tbody>";
            for (int i=0; i<table.Length;i++)
            {
                content += $"<tr><td style=\"border: 1px solid #ddd;\">{i}</td><td style=\"border: 1px solid #ddd;white-space: pre-wrap;\">{SharpCodec.viewify(table[i])}</td></tr>";
            }

            content += "</tbody></table>";

            Log(content);

        }

        static string GetTimeTxt()
        {
            // Local time with seconds, in 24-hour form.
            return string.Format("<span style=\"color:#5bbda1;\">[{0:yyyy-MM-dd HH:mm:ss}]</span>", DateTime.Now);
        }

        public static void Log(string message)
        {
            try
            {
                lock (Lock)
                {
                    // The file is opened in append mode and closed for each entry, so the line has
                    // been flushed when Log returns.
                    using (StreamWriter writer = new StreamWriter(logFilePath, true))
                    {
                           writer.WriteLine("<p>"+GetTimeTxt() + " " + message + "</p>");
                    }
                }
            }
            catch (Exception ex)
            {
                // Nếu có lỗi xảy ra trong quá trình ghi log, bạn có thể xử lý nó ở đây.
                // Ví dụ: in ra console, hoặc thực hiện hành động khác phù hợp với yêu cầu của bạn.
                Console.WriteLine("Failed to log error: " + ex.Message);
            }
        }
    }
}
