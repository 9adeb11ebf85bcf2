/*
 * SimpleSQL row models: StoryData describes a story by name, and ChapterData holds a numbered
 * chapter's text, image and video. Each type has id as its primary key; in ChapterData, storie_id
 * is an integer column.
 */
using System;
using SimpleSQL;

#region Models
public class StoryData
{
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    public int is_delete { get; set; }
    public string additional_information { get; set; }

    // Local 
    public int original_id { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }
}

public class ChapterData
{
    [PrimaryKey]
    public int id { get; set; }
    public int number { get; set; }
    public string text { get; set; }
    public string image { get; set; }
    public string video { get; set; }
    public int storie_id { get; set; }
    public int is_local { get; set; }
    public string additional_information { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }

    // Local 
    public int original_id { get; set; }
}
#endregion
