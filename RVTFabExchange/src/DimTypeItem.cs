using System;
using System.Collections.Generic;

namespace RVTFabExchange
{
  /// <summary>
  /// An entry of the dimension map type dropdown: the text shown and its DimType.
  /// </summary>
  public class DimTypeItem
  {
    public string Name { get; private set; }
    public DimType Type { get; private set; }

    public DimTypeItem(string name, DimType type)
    {
      Name = name;
      Type = type;
    }
  }

  public class DimTypeItemList : List<DimTypeItem>
  {
    /// <summary>
    /// Maps a map type stored as DimType.ToString() back to its DimType. A missing (null) or
    /// unknown name gives Dimension.
    /// </summary>
    public DimType GetType(string name)
    {
      DimTypeItem item = Find(x => x.Type.ToString() == name);
      return item != null ? item.Type : DimType.Dimension;
    }
  }
}
