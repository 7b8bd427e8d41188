namespace TorroZo.Services.Obelisk.CardDav;

/// <summary>Outcome of checking vCard text</summary>
public class ContactFormatValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public VCardVersion? DetectedVersion { get; set; }
}

/// <summary>A contact's photo taken from vCard text</summary>
public class ContactPhotoInfo
{
    public byte[]? Data { get; set; }
    public string? MimeType { get; set; }
    public string? Url { get; set; }
}

/// <summary>What makes two contacts duplicates</summary>
[Flags]
public enum ContactDuplicateMatchCriteria
{
    None = 0,
    Email = 1,
    Phone = 2,
    Name = 4
}
