/*
 * SimpleSQL row model for a phrase and its video, with id as the primary key; is_delete, is_local,
 * original_id and version_id are plain integer columns.
 */
using System;
using SimpleSQL;

#region Models
public class PhraseData
{
    [PrimaryKey]
    public int id { get; set; }
    public string name { get; set; }
    public string video { get; set; }
    public int is_delete { get; set; }
    public string additional_information { get; set; }
    public int is_local { get; set; }
    public int original_id { get; set; }
    public int version_id { get; set; }
    public DateTime createdAt { get; set; }
    public DateTime updatedAt { get; set; }
}
#endregion
