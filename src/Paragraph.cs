using NPOI.XWPF.UserModel;

namespace SummaryDocScript
{
  /// <summary>
  /// Records a filled template paragraph, its index among the paragraphs, and how many body
  /// elements after it are removed.
  /// </summary>
  class Paragraph
  {
    public int Id { get; set; }
    public XWPFParagraph Body { get; set; }
    public int DeletedRowsBottom { get; set; }
  }
}
