/*
 * Runs the built SummaryDocScript program as a child process and checks the Word files it writes.
 * Run copies the example summary protocol and a given template into a fresh temporary folder,
 * starts the program there and fails on a nonzero exit code. The tests then read Themes.docx and
 * the per-student protocols with NPOI and compare their cell and paragraph texts against rows of
 * the example summary table.
 */
using NPOI.XWPF.UserModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SummaryDocScript.Tests
{
  public class ProgramTests
  {
    /// <summary>
    /// Sits beside the test binaries; both the inputs copied by Run and the expected rows from
    /// SummaryRows come from here.
    /// </summary>
    private static readonly string ExampleFolder = Path.Combine(AppContext.BaseDirectory, "example");

    private static XWPFDocument Open(string path)
    {
      using (var fs = File.OpenRead(path))
      {
        return new XWPFDocument(fs);
      }
    }

    // Starts the built program, with its own config, in a new folder that holds the summary
    // protocol, the given template and an empty protocols folder, as a user starts it in example/.
    private static string Run(XWPFDocument template, bool readOnlySummary = false)
    {
      var folder = Directory.CreateTempSubdirectory().FullName;
      File.Copy(Path.Combine(ExampleFolder, "SummaryProtocol.docx"), Path.Combine(folder, "SummaryProtocol.docx"));
      if (readOnlySummary)
      {
        File.SetAttributes(Path.Combine(folder, "SummaryProtocol.docx"), FileAttributes.ReadOnly);
      }

      using (var fs = File.Create(Path.Combine(folder, "IndividualProtocol.docx")))
      {
        template.Write(fs);
      }

      Directory.CreateDirectory(Path.Combine(folder, "protocols"));
      // Root may write a read-only file, so as root the program starts without that right.
      var start = new ProcessStartInfo(Environment.IsPrivilegedProcess ? "setpriv" : "dotnet")
      {
        WorkingDirectory = folder,
        RedirectStandardError = true,
      };
      if (Environment.IsPrivilegedProcess)
      {
        // Dropping dac_override from the bounding set lets the read-only attribute actually block
        // writes for a root-run child.
        start.ArgumentList.Add("--bounding-set=-dac_override");
        start.ArgumentList.Add("dotnet");
      }

      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SummaryDocScript.dll"));
      using (var process = Process.Start(start))
      {
        // Stderr is read to the end before waiting, so a child that fills the pipe cannot block
        // both processes; the text becomes the failure message below.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
      }

      return folder;
    }

    private static string[][] Rows(XWPFTable table)
    {
      // Flattens a table into one string array per row, holding each cell's text in column order.
      return table.Rows.Select(r => r.GetTableCells().Select(c => c.GetText()).ToArray()).ToArray();
    }

    private static string[][] SummaryRows()
    {
      // Drops the header row, so index 0 is the first student and column 1 holds the name used for
      // file names.
      return Rows(Open(Path.Combine(ExampleFolder, "SummaryProtocol.docx")).Tables[0]).Skip(1).ToArray();
    }

    [Fact]
    public void ThemesDocumentHasHeaderAndOneRowPerStudent()
    {
      // The summary protocol is only read, so a read-only one will do.
      var folder = Run(Open(Path.Combine(ExampleFolder, "IndividualProtocol.docx")), readOnlySummary: true);

      var themes = Rows(Open(Path.Combine(folder, "Themes.docx")).Tables.Single());
      Assert.Equal(new[] { "ФИО", "Тема" }, themes[0]);
      // Names must match the summary's name column in the same order.
      Assert.Equal(SummaryRows().Select(r => r[1]), themes.Skip(1).Select(r => r[0]));
      Assert.All(themes.Skip(1), r => Assert.False(string.IsNullOrWhiteSpace(r[1])));
      // Every theme must be distinct: the count of distinct themes equals the number of student
      // rows.
      Assert.Equal(themes.Length - 1, themes.Skip(1).Select(r => r[1]).Distinct().Count());
    }

    [Fact]
    public void ProtocolsAreFilledPerStudent()
    {
      var template = Open(Path.Combine(ExampleFolder, "IndividualProtocol.docx"));
      var folder = Run(template);

      var themes = Rows(Open(Path.Combine(folder, "Themes.docx")).Tables[0]).Skip(1).ToDictionary(r => r[0], r => r[1]);
      var summary = SummaryRows();
      // Exactly one file per student row, nothing extra in protocols.
      Assert.Equal(summary.Length, Directory.GetFiles(Path.Combine(folder, "protocols")).Length);
      foreach (var row in summary)
      {
        var protocol = Open(Path.Combine(folder, "protocols", $"{row[1]}.docx"));
        // The document must still open with a table whose rows match the template's first table
        // cell for cell.
        Assert.IsType<XWPFTable>(protocol.BodyElements[0]);
        Assert.Equal(Rows(template.Tables[0]), Rows(protocol.Tables[0]));
        Assert.Equal(new[]
        {
          "ПРОТОКОЛ",
          $"заседания государственной экзаменационной комиссии по защите выпускной квалификационной работы студента {row[1]}",
          $"на тему «{themes[row[1]]}»",
          "Работа выполнена под руководством доцента Петрова П. П.",
          $"Признать, что студент {row[1]}",
          $"выполнил и защитил выпускную квалификационную работу с оценкой {row[5]}",
          "Председатель ГЭК: Сидоров С. С.",
        }, protocol.Paragraphs.Select(p => p.Text));
      }
    }

    [Fact]
    public void TemplateWithoutThemeStillGetsOtherFieldsFilled()
    {
      var template = Open(Path.Combine(ExampleFolder, "IndividualProtocol.docx"));
      var theme = template.Paragraphs.Single(p => p.Text.StartsWith("на тему"));
      template.RemoveBodyElement(template.GetPosOfParagraph(theme));
      var folder = Run(template);

      var name = SummaryRows()[0][1];
      var texts = Open(Path.Combine(folder, "protocols", $"{name}.docx")).Paragraphs.Select(p => p.Text).ToList();
      // Counts are compared against the template after the theme paragraph was removed, not
      // against the example file.
      Assert.Equal(template.Paragraphs.Count - 2, texts.Count);
      Assert.Contains($"Признать, что студент {name}", texts);
      // All on an empty string is true, so empty paragraphs count here along with all-underscore
      // lines.
      Assert.Equal(2, texts.Count(t => t.All(c => c == '_')));
    }
  }
}
