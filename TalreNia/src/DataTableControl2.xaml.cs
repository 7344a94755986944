/*
 * Keeps a table of exactly twenty command rows that is backed by Instruction.ini in the program
 * directory. On first use it creates that file from a ZIP embedded in the assembly. The
 * constructor calls LoadDataFromIni, and its ParseIniContent builds rows through ParseKeyValue and
 * FinalizePreviousRow, then pads or cuts the list to twenty. GetSelectedCommands reads the checked
 * rows from any thread, and SaveToIniWithClear writes the rows back in the same section format
 * that the parser reads.
 */
using DGUSUtility.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalreNia.Controls;

public partial class DataTableControl2
{
    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(nameof(Rows), typeof(ObservableCollection<DataRowModel2>), typeof(DataTableControl2));

    public ObservableCollection<DataRowModel2> Rows
    {
        get => (ObservableCollection<DataRowModel2>)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public DataTableControl2()
    {
        this.InitializeComponent();
        LoadDataFromIni();
    }

    /// <summary>
    /// Once the file exists in the program directory it is used as it is, so saved edits persist
    /// and the embedded ZIP is only read when the file is missing.
    /// </summary>
    private void LoadDataFromIni()
    {
        Rows = new ObservableCollection<DataRowModel2>();

        // 目标ini文件路径（程序目录下的Instruction.ini）
        string targetIniPath = Path.Combine(Utility.GetExeDirPath(), "Instruction.ini");

        try
        {
            // 若目标文件不存在则从ZIP提取
            if (!File.Exists(targetIniPath))
            {
                using Stream zipStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("TalreNia.Resources.Ini.Instruction.zip");
                // GetManifestResourceStream returns null when no resource has that name.
                if (zipStream == null)
                    throw new FileNotFoundException("ZIP资源未找到");

                // 解压到临时目录
                string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDir);
                // ZipFile.ExtractToDirectory works from a file path, so the resource stream is
                // first written to disk inside a temporary folder with a unique GUID name.
                string zipPath = Path.Combine(tempDir, "temp.zip");

                // 保存ZIP文件
                using (var fileStream = File.Create(zipPath))
                    zipStream.CopyTo(fileStream);

                // 解压全部文件
                ZipFile.ExtractToDirectory(zipPath, tempDir);

                // 查找并复制ini文件（可能存在子目录）
                string extractedIni = Directory.GetFiles(tempDir, "Instruction.ini", SearchOption.AllDirectories)
                                               .FirstOrDefault();
                // If the archive holds no Instruction.ini, nothing is copied, and opening the
                // target file below throws FileNotFoundException, which the catch block reports.
                if (extractedIni != null)
                    File.Copy(extractedIni, targetIniPath, true);

                // 清理临时目录
                Directory.Delete(tempDir, true);
            }

            // 读取目标ini文件
            using (var fileStream = new FileStream(targetIniPath, FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(fileStream, Encoding.UTF8))
            {
                // Parsing adds rows straight into Rows.
                ParseIniContent(reader);
            }
        }
        catch (Exception ex)
        {
            MessageBoxWidget.Show(
                Application.Current.MainWindow,
                "配置加载失败：" + ex.Message,
                "Message",
                MessageBoxButton.OK
            );
        }
    }


    /// <summary>
    /// Sections starting with "[Item" are numbered by their order in the file, and key=value lines
    /// before the first section are ignored.
    /// </summary>
    private void ParseIniContent(StreamReader reader)
    {
        string? line;
        DataRowModel2? currentRow = null;
        int itemCounter = 1;

        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();

            if (line.StartsWith("[Item"))
            {
                FinalizePreviousRow(ref currentRow, ref itemCounter);
                currentRow = new DataRowModel2 { Index = (itemCounter++).ToString("D2") };
            }
            else if (currentRow != null && line.Contains("="))
            {
                ParseKeyValue(line, currentRow);
            }
        }

        FinalizePreviousRow(ref currentRow, ref itemCounter);

        // 确保至少20条数据
        while (Rows.Count < 20)
        {
            // Padding rows go on with the numbering: with 13 parsed rows they get "14" to "20".
            Rows.Add(new DataRowModel2 {
                Index = (Rows.Count + 1).ToString("D2"),
                Function = string.Empty,
                InputParam = string.Empty,
                IsChecked = false
            });
        }

        // 如果超过20条，只保留前20条
        if (Rows.Count > 20)
        {
            // Rows is set to a new collection instead of having items removed, so bindings switch
            // to the twenty-row instance.
            var firstTwenty = Rows.Take(20).ToList();
            Rows = new ObservableCollection<DataRowModel2>(firstTwenty);
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the query on the UI thread, so background callers can use it. It
    /// returns the trimmed InputParam of checked rows with a non-blank parameter, in row order, or
    /// an empty list when Rows is null.
    /// </summary>
    public List<string> GetSelectedCommands()
    {
        return Dispatcher.Invoke(() =>
            Rows?
                .Where(r => r.IsChecked && !string.IsNullOrWhiteSpace(r.InputParam))
                .Select(r => r.InputParam.Trim())
                .ToList() ?? new List<string>()
        );
    }

    /// <summary>
    /// Setting currentRow to null after adding it keeps the same row from being added twice.
    /// </summary>
    private void FinalizePreviousRow(ref DataRowModel2? currentRow, ref int index)
    {
        if (currentRow != null)
        {
            Rows.Add(currentRow);
            currentRow = null;
        }
    }

    private void ParseKeyValue(string line, DataRowModel2 currentRow)
    {
        var parts = line.Split(new[] { '=' }, 2);
        // A line without a second part is skipped.
        if (parts.Length != 2) return;

        var key = parts[0].Trim();
        // Text after the first ';' is dropped, the same as in the other table's parser.
        var value = parts[1].Split(';')[0].Trim();

        switch (key)
        {
            case "Function":
                currentRow.Function = value;
                break;
            case "InputParam":
                currentRow.InputParam = value;
                break;
            case "IsChecked":
                // Only the exact lowercase "true" checks a row: "True" or "1" leave it unchecked.
                currentRow.IsChecked = value == "true";
                break;
        }
    }

    /// <summary>
    /// FileMode.Create truncates any existing file, so only the first twenty current rows remain,
    /// renumbered "[Item1]", "[Item2]" and so on by position.
    /// </summary>
    public void SaveToIniWithClear(string? filePath = null)
    {
        try
        {
            filePath ??= Path.Combine(Utility.GetExeDirPath(), "Instruction.ini");

            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
            {
                for (int i = 0; i < Math.Min(Rows.Count, 20); i++)
                {
                    var row = Rows[i];
                    writer.WriteLine($"[Item{i + 1}]");
                    writer.WriteLine($"Function={row.Function}");
                    writer.WriteLine($"InputParam={row.InputParam}");
                    // bool.ToString gives "True" or "False", so it is lowercased to match the
                    // parser's "true" comparison.
                    writer.WriteLine($"IsChecked={row.IsChecked.ToString().ToLower()}");
                    writer.WriteLine();
                }
            }
        }
        catch (Exception ex)
        {
            // Write errors are shown in a message box instead of thrown to the caller.
            MessageBoxWidget.Show(Application.Current.MainWindow, ex.Message ?? "", "Message", MessageBoxButton.OK);
        }
    }
}
