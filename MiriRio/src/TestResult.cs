/*
 * Holds one test outcome (ID, result text, pass flag, extra info) that is written as XML
 * attributes and formatted for display.
 */
using System.Xml.Serialization;

namespace MiriRio
{
  [ClassName("TestResult")]
  public class TestResult
  {
    [XmlAttribute]
    public uint Id { get; set; }

    [XmlAttribute]
    public string Result { get; set; }

    [XmlAttribute]
    public bool Passed { get; set; }

    [XmlAttribute]
    public string Info { get; set; }

    /// <summary>
    /// Used by deserialization and for empty results; strings start as "" rather than null.
    /// </summary>
    public TestResult()
    {
      Id = 0;
      Result = "";
      Passed = false;
      Info = "";
    }

    public TestResult(uint id, string result, bool passed, string info = "")
    {
      Id = id;
      Result = result;
      Passed = passed;
      Info = info;
    }

    public override string ToString()
    {
      // E.g. new TestResult(3, "OK", true) gives "3: OK (True) ", with a trailing space because
      // Info is empty.
      return $"{Id}: {Result} ({Passed}) {Info}";
    }
  }
}
