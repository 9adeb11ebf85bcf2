/*
 * SimpleSQL row model for a dictionary word with its image and two videos; DictionaryPageManager
 * plays video_hands.
 */
using System;
using SimpleSQL;

#region Models
public class WordData
{
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    /// <summary>
    /// [Ignore] keeps this property out of the table, so it holds a value only in memory.
    /// </summary>
    [Ignore]
    public string normalized_name { get; set; }
    public string image { get; set; }
    public string video_hands { get; set; }
    public string video_mouth { get; set; }
    public int is_delete { get; set; }
    public string additional_information { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }

    // Local 
    public int is_local { get; set; }
    public int original_id { get; set; }
    public int version_id { get; set; }
}
#endregion
