/*
 * Declares a serializable exception whose constructors pass any message and inner cause straight
 * to Exception.
 */
using System;

namespace renmeVio.logic
{
  [Serializable]
  public class TestLogReportException : Exception
  {
    public TestLogReportException() { }
    public TestLogReportException(string message) : base(message) { }
    public TestLogReportException(string message, Exception inner) : base(message, inner) { }
  }
}
