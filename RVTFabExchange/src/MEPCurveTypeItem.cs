using System;

namespace RVTFabExchange
{
  /// <summary>
  /// An entry of the MEPCurveType dropdown: the text shown, the full type name used as key and
  /// the type itself.
  /// </summary>
  public class MEPCurveTypeItem
  {
    public string DisplayName { get; private set; }
    public string TypeName { get; private set; }
    public Type Type { get; private set; }

    public MEPCurveTypeItem(string displayName, string typeName, Type type)
    {
      DisplayName = displayName;
      TypeName = typeName;
      Type = type;
    }
  }
}
