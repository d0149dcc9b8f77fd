using System.Text;

namespace Common.Util;

/// <summary>
/// A StringWriter that reports UTF-8, so XML written through it declares encoding="utf-8".
/// </summary>
public class Utf8StringWriter : StringWriter
{
    public override Encoding Encoding => Encoding.UTF8;
}
