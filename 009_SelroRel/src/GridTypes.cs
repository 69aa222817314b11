/*
 * Describes grid rows for display: each GridEntry names a field, its title, whether it is writable
 * or highlighted, and a GridValue whose subclass holds the typed value and sets the GridCellCode
 * in its constructor.
 */
using System.Collections.Generic;

namespace SelroRel;

public class GridEntry
{
    public string FieldName { get; set; }
    public string FieldTitle { get; set; }
    public bool Writable { get; set; }
    public bool Highlight { get; set; }
    public GridValue ValueDef { get; set; }
}

public class GridValue
{
    public virtual string Value { get; set; }
    /// <summary>
    /// Each subclass constructor sets this; GridValueText is the only one that takes its code from
    /// the caller.
    /// </summary>
    public GridCellCode Code { get; set; }
}

public class GridValueText : GridValue
{
    public GridValueText(GridCellCode code)
    {
        Code = code;
    }
}

public class GridValueInt : GridValue
{
    public int ValueInt { get; set; }
    public GridValueInt()
    {
        Code = GridCellCode.Num;
    }
}

public class GridValueBool : GridValue
{
    public bool ValueBool { get; set; }
    public GridValueBool()
    {
        Code = GridCellCode.Boolean;
    }
}

public class GridValueCheck : GridValue
{
    public bool ValueBool { get; set; }
    public GridValueCheck()
    {
        Code = GridCellCode.Check;
    }
}

public class GridValueList : GridValue
{
    public IEnumerable<string> ValueList { get; set; }
    public string Selected { get; set; }
    public GridValueList()
    {
        Code = GridCellCode.DropDownList;
    }
}
