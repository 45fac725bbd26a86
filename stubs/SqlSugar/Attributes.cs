// Part of a stand-in for the SqlSugar ORM written for SyleZo.Core.Data (SQLite only, through
// Microsoft.Data.Sqlite); it is not SqlSugar itself.
namespace SqlSugar;

/// <summary>Maps a property to a column.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string? ColumnName { get; set; }
    public string? ColumnDescription { get; set; }
    public string? ColumnDataType { get; set; }
    public int Length { get; set; }
    public int DecimalDigits { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }
    public string? DefaultValue { get; set; }
    public string[]? IndexGroupNameList { get; set; }
    public bool IsEnableUpdateVersionValidation { get; set; }
}

/// <summary>Names the table of an entity class.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute
{
    public SugarTable(string tableName) => TableName = tableName;

    public string TableName { get; set; }
    public string? TableDescription { get; set; }
}

/// <summary>Declares an index. The stand-in records it but creates no index.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class SugarIndexAttribute : Attribute
{
    public SugarIndexAttribute(string indexName, string fieldName, OrderByType sortType, bool isUnique = false)
    {
        IndexName = indexName;
        IndexFields = new Dictionary<string, OrderByType> { [fieldName] = sortType };
        IsUnique = isUnique;
    }

    public string IndexName { get; set; }
    public Dictionary<string, OrderByType> IndexFields { get; set; }
    public bool IsUnique { get; set; }
}

public enum OrderByType
{
    Asc,
    Desc
}

/// <summary>Marks a split-table entity; the stand-in keeps such an entity in one table.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SplitTableAttribute : Attribute
{
    public SplitTableAttribute(SplitType splitType) => SplitType = splitType;

    public SplitType SplitType { get; set; }
}

public enum SplitType
{
    Day,
    Week,
    Month,
    Season,
    Year
}
