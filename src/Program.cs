/*
 * Builds one filled protocol per student from a Word template, plus a document listing student
 * themes. Main reads paths and placeholder texts from app settings. GetStudents reads students
 * from the summary table, CreateThemes writes them as a two-column table, and FillFields fills a
 * fresh template copy for each student. The four static placeholder fields are set in Main and
 * must be assigned before GetChangedParagraphes runs.
 */
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SummaryDocScript
{
  internal class Program
  {
    /// <summary>
    /// Placeholder texts searched for in template paragraphs; each needs an underscore marking
    /// where the value goes.
    /// </summary>
    private static string _insertStudentName1;
    private static string _insertStudentName2;
    private static string _insertStudentMark;
    private static string _insertStudentTheme;

    static void Main(string[] args)
    {
      string summaryProtocolPath = ConfigurationSettings.AppSettings.Get("SummaryProtocol");
      string individualProtocolPath = ConfigurationSettings.AppSettings.Get("IndividualProtocol");
      string themesFilePath = ConfigurationSettings.AppSettings.Get("ThemesFile");
      string protocolsPath = ConfigurationSettings.AppSettings.Get("ProtocolsPath");

      _insertStudentName1 = ConfigurationSettings.AppSettings.Get("InsertStudentName1");
      _insertStudentName2 = ConfigurationSettings.AppSettings.Get("InsertStudentName2");
      _insertStudentMark = ConfigurationSettings.AppSettings.Get("InsertStudentMark");
      _insertStudentTheme = ConfigurationSettings.AppSettings.Get("InsertStudentTheme");

      // Output files reuse the template's extension, so each is named after the student with that
      // extension.
      var students = GetStudents(summaryProtocolPath, Path.GetExtension(individualProtocolPath), protocolsPath);
      CreateThemes(students, themesFilePath);
      FillFields(students, individualProtocolPath);
    }

    private static void CreateThemes(List<Student> students, string themesFile)
    {
      using (FileStream fs = new FileStream(themesFile, FileMode.Create, FileAccess.Write))
      {
        var xwpfDocument = new XWPFDocument();
        var tableColumns = 2;
        // One header row, then one row per student.
        var tableTemplate = xwpfDocument.CreateTable(students.Count + 1, tableColumns);
        tableTemplate.SetColumnWidth(0, 4000);
        tableTemplate.SetColumnWidth(1, 4000);

        var tableRows = xwpfDocument.Tables[0].Rows;
        tableRows[0].GetCell(0).SetText("ФИО");
        tableRows[0].GetCell(1).SetText("Тема");

        for (int i = 0; i < students.Count; i++)
        {
          tableRows[i + 1].GetCell(0).SetText(students[i].Name);
          tableRows[i + 1].GetCell(1).SetText(students[i].Theme);
        }

        xwpfDocument.Write(fs);
        fs.Close();
      }
    }

    /// <summary>
    /// Keeps the text before the first underscore, inserts the value, then appends the rest with
    /// leading underscores stripped. For "Name: ___." and "Ann", the split is at 6, giving "Name: "
    /// + "Ann" + "." = "Name: Ann.". With no underscore, IndexOf returns -1 and Substring throws.
    /// </summary>
    private static string GetResultText(string text, string insertValue)
    {
      int positionSplit = text.IndexOf('_');
      return $"{text.Substring(0, positionSplit)}{insertValue}{text.Substring(positionSplit).TrimStart('_')}";
    }

    /// <summary>
    /// Walks every paragraph once; iterationNumber is the paragraph index later passed to
    /// SetParagraph. A paragraph holding several placeholders is added once per match, each entry
    /// with its own removal count.
    /// </summary>
    private static List<Paragraph> GetChangedParagraphes(IEnumerator<XWPFParagraph> enumerator, Student student)
    {
      int iterationNumber = 0;
      List<Paragraph> paragraphes = new List<Paragraph>();

      while (enumerator.MoveNext())
      {
        if (enumerator.Current.SearchText(_insertStudentName1, new PositionInParagraph()) != null)
        {
          // Only this name form gets a leading space before the name.
          enumerator.Current.ReplaceText(_insertStudentName1, GetResultText(_insertStudentName1, $" {student.Name}"));
          paragraphes.Add(new Paragraph { Id = iterationNumber, Body = enumerator.Current, DeletedRowsBottom = 1 });
        }

        if (enumerator.Current.SearchText(_insertStudentName2, new PositionInParagraph()) != null)
        {
          enumerator.Current.ReplaceText(_insertStudentName2, GetResultText(_insertStudentName2, student.Name));
          paragraphes.Add(new Paragraph { Id = iterationNumber, Body = enumerator.Current, DeletedRowsBottom = 1 });
        }

        if (enumerator.Current.SearchText(_insertStudentMark, new PositionInParagraph()) != null)
        {
          enumerator.Current.ReplaceText(_insertStudentMark, GetResultText(_insertStudentMark, student.Mark));
          // No elements are removed after a mark paragraph, since DeletedRowsBottom stays zero.
          paragraphes.Add(new Paragraph { Id = iterationNumber, Body = enumerator.Current });
        }

        if (enumerator.Current.SearchText(_insertStudentTheme, new PositionInParagraph()) != null)
        {
          enumerator.Current.ReplaceText(_insertStudentTheme, GetResultText(_insertStudentTheme, $"«{student.Theme}»"));
          // The theme is wrapped in guillemets, and the two body elements after its paragraph are
          // removed.
          paragraphes.Add(new Paragraph { Id = iterationNumber, Body = enumerator.Current, DeletedRowsBottom = 2 });
        }

        iterationNumber++;
      }

      return paragraphes;
    }

    private static void FillFields(List<Student> students, string individualProtocol)
    {
      foreach (var student in students)
      {
        // The template is reread for each student so earlier replacements never carry into the
        // next file.
        XWPFDocument document = null;
        using (FileStream fs = new FileStream(individualProtocol, FileMode.Open, FileAccess.Read))
        {
          document = new XWPFDocument(fs);
          fs.Close();
        }

        var paragraphes = GetChangedParagraphes(document.GetParagraphsEnumerator(), student);
        foreach (Paragraph paragraph in paragraphes)
        {
          document.SetParagraph(paragraph.Body, paragraph.Id);
        }

        // Removals run after every paragraph is written back. The position is looked up from the
        // paragraph object each time, so index shifts from earlier deletions are accounted for.
        foreach (var paragraph in paragraphes.Where(x => x.DeletedRowsBottom > 0))
        {
          for (int i = 0; i < paragraph.DeletedRowsBottom; i++)
          {
            // Removing at the same body position repeatedly deletes consecutive elements following
            // the paragraph.
            document.RemoveBodyElement(document.GetPosOfParagraph(paragraph.Body) + 1);
          }
        }

        using (FileStream fs = new FileStream(student.FileName, FileMode.Create, FileAccess.Write))
        {
          document.Write(fs);
          fs.Close();
        }
      }
    }

    private static List<Student> GetStudents(string summaryProtocol, string fileExt, string protocolsPath)
    {
      var students = new List<Student>();
      using (FileStream fs = new FileStream(summaryProtocol, FileMode.Open, FileAccess.Read))
      {
        var tableRows = new XWPFDocument(fs).Tables[0].Rows;
        // Row 0 is the header and is skipped; name comes from column 1 and mark from column 5.
        for (int i = 1; i < tableRows.Count; i++)
        {
          var name = tableRows[i].GetCell(1).GetText();
          var mark = tableRows[i].GetCell(5).GetText();
          // A new GUID per student makes each generated theme distinct.
          var theme = $"Рандомная тема #{Guid.NewGuid()}";

          students.Add(new Student { Name = name, Mark = mark, FileName = Path.Combine(protocolsPath, $"{name}{fileExt}"), Theme = theme });
        }
      }

      return students;
    }
  }
}
