/*
 * SimpleSQL row model linking a word_id to a phrase_id, with id as the primary key and local,
 * deletion, version and timestamp columns.
 */
using System;
using SimpleSQL;

#region Models
public class WordPhraseLink
{
    [PrimaryKey]
    public int id { get; set; }
    public int word_id { get; set; }
    public int phrase_id { get; set; }

    // Local 
    public int is_local { get; set; }
    public int is_delete { get; set; }
    public int original_id { get; set; }
    public int version_id { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }
}
#endregion
