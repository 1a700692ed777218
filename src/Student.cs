/*
 * Holds one student's name, mark, generated theme and output path.
 */
namespace SummaryDocScript
{
  class Student
  {
    public string Name { get; set; }
    public string Mark { get; set; }
    public string Theme { get; set; }
    public string FileName { get; set; }
  }
}
