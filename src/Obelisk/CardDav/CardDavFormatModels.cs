namespace TorroZo.Services.Obelisk.CardDav;

// Named only in the signatures of ICardDavFormatService, which nothing implements

/// <summary>Outcome of checking vCard text</summary>
public class ContactFormatValidationResult { }

/// <summary>A contact's photo taken from vCard text</summary>
public class ContactPhotoInfo { }

/// <summary>What makes two contacts duplicates</summary>
[Flags]
public enum ContactDuplicateMatchCriteria { }
