/*
 * SimpleSQL row model pairing a word_id with a category_id, plus local, deletion and timestamp
 * columns.
 */
using System;
using SimpleSQL;

#region Models

public class WordCategory
{
    public int id { get; set; }
    public int word_id { get; set; }
    public int category_id { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }

    // Local 
    public int is_local { get; set; }
    public int is_delete { get; set; }
    public int original_id { get; set; }
}
#endregion
