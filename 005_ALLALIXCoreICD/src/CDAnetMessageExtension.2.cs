namespace ALLALIX.Core.ICD
{
  using System.Collections.Generic;
  using System.Linq;
  using CDAnetMessage;

  public static class CDAnetMessageExtension
  {
    /// <summary>
    /// Returns null when the property is null or an empty list.
    /// </summary>
    public static object GetFirstFieldValue(this CDAnetMessage cdanetMessage, string fieldCode)
    {
      var value = cdanetMessage.GetProperty(fieldCode);
      if (value == null)
      {
        return null;
      }

      // The check is by type name only, so any List<T> matches, but the cast below succeeds only
      // for List<object>; others throw InvalidCastException.
      if (value.GetType().Name == "List`1")
      {
        var listFields = (List<object>)value;
        if (!listFields.Any())
        {
          return null;
        }

        return listFields.First();
      }

      return value;
    }
  }
}
