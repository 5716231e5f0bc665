// Stand-in for Microsoft's sqlcmd, not the real tool: takes the options Runner passes
// (-S server -d database -U user -P password -b -i inputFile -o outputFile), runs the input file's
// batches (split at lines holding only GO) through System.Data.SqlClient and writes rows, counts and
// errors the way sqlcmd does. Paths may use \ as the folder separator, as Runner writes them.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlcmdStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                options[args[i]] = args[i] == "-b" ? "" : args[++i];
            using (TextWriter output = options.ContainsKey("-o") ? new StreamWriter(LocalPath(options["-o"])) : Console.Out)
            {
                var builder = new SqlConnectionStringBuilder { DataSource = options["-S"], InitialCatalog = options["-d"], UserID = options["-U"], Password = options["-P"] };
                using (var con = new SqlConnection(builder.ConnectionString))
                {
                    try
                    {
                        con.Open();
                    }
                    catch (Exception ex)
                    {
                        output.WriteLine(ex.Message);
                        return 1;
                    }
                    // A GO followed by a count is not matched as a separator, unlike sqlcmd, which
                    // repeats the batch that many times.
                    foreach (string batch in Regex.Split(File.ReadAllText(LocalPath(options["-i"])), @"^[ \t]*go[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (batch.Trim().Length == 0)
                            continue;
                        try
                        {
                            var cmd = new SqlCommand(batch, con);
                            cmd.StatementCompleted += (sender, e) => output.WriteLine("(" + e.RecordCount + " rows affected)");
                            using (var reader = cmd.ExecuteReader())
                            {
                                do
                                {
                                    if (reader.FieldCount == 0)
                                        continue;
                                    var values = new object[reader.FieldCount];
                                    for (int i = 0; i < values.Length; i++)
                                        values[i] = reader.GetName(i);
                                    // Names and values are joined by one space under 20 dashes,
                                    // unlike sqlcmd, which pads each column to its width and
                                    // underlines each one.
                                    output.WriteLine(string.Join(" ", values));
                                    output.WriteLine(new string('-', 20));
                                    while (reader.Read())
                                    {
                                        reader.GetValues(values);
                                        output.WriteLine(string.Join(" ", values));
                                    }
                                } while (reader.NextResult());
                            }
                        }
                        catch (SqlException ex)
                        {
                            foreach (SqlError error in ex.Errors)
                                output.WriteLine("Msg {0}, Level {1}, State {2}, Server {3}, Line {4}{5}{6}", error.Number, error.Class, error.State, error.Server, error.LineNumber, Environment.NewLine, error.Message);
                            if (options.ContainsKey("-b"))
                                return 1;
                        }
                    }
                }
            }
            return 0;
        }

        static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
