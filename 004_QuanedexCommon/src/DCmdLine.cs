/*
 * Splits command-line arguments into names and values, kept in two parallel arrays by argument
 * position. Lookups match names ignoring case.
 */
using System;

namespace Quanedex.Common
{
  public class DCmdLine
  {
    private string?[] param;

    private string?[] value;

    /// <summary>
    /// One leading '/' or '-' is removed. The text up to the first ':' becomes the name and the
    /// rest becomes the value, so "/user:abc" gives user and abc. An argument without ':', such as
    /// "-debug", gets an empty value.
    /// </summary>
    public DCmdLine(string[] args)
    {
      param = new string[args.Length];
      value = new string[args.Length];

      for (int i = 0; i < args.Length; i++)
      {
        int start = 0;
        if (args[i][0] == '/' || args[i][0] == '-')
          start = 1;

        int end = args[i].IndexOf(':', start);

        if (end == -1)
        {
          param[i] = args[i].Substring(start);
          value[i] = "";
        }
        else
        {
          param[i] = args[i].Substring(start, end - start);
          value[i] = args[i].Substring(end + 1);
        }
      }
    }

    /// <summary>
    /// Also matches a stored name that begins with '-', which is what remains after "--x" loses
    /// only its first dash.
    /// </summary>
    public bool ParamExists(string param)
    {
      var allowedParams = new[] { param, "-" + param };
      for (int i = 0; i < this.param.Length; i++)
        foreach (var allowedParam in allowedParams)
          if (this.param[i]!.Equals(allowedParam, StringComparison.OrdinalIgnoreCase))
            return true;
      return false;
    }

    /// <summary>
    /// Returns the value of the first matching name, or "" if none matches. A missing parameter and
    /// a parameter with no value therefore look the same.
    /// </summary>
    public string GetParamString(string param)
    {
      for (int i = 0; i < this.param.Length; i++)
      {
        if (this.param[i]!.Equals(param, StringComparison.OrdinalIgnoreCase))
          return value[i]!;
      }
      return "";
    }

    public int GetParamInt(string param)
    {
      return DFormat.ToInt(GetParamString(param));
    }
  }
}
