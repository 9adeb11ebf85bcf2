/*
 * SimpleSQL row model for filters, with id as the primary key. DictionaryItem and CategoryItem
 * share these columns and differ only by type.
 */
using System;
using SimpleSQL;

#region Models
public class FilterItem
{
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    public string image { get; set; }
    public int is_delete { get; set; }
    /// <summary>
    /// DictionaryPageManager treats 0 as a non-local asset and any other value as local when it
    /// builds image paths.
    /// </summary>
    public int is_local { get; set; }
    public string additional_information { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }

    // Local 
    public int original_id { get; set; }
}

public class DictionaryItem : FilterItem
{
}

public class CategoryItem : FilterItem
{
}
#endregion
