/*
 * SimpleSQL row model holding a name, a value and a description per row, with id as the primary
 * key.
 */
using System;
using SimpleSQL;

#region Models
public class UserInterfaceData
{
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    public string value { get; set; }
    public string description { get; set; }
    public int is_delete { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }

    // Local 
    public int original_id { get; set; }
}
#endregion
