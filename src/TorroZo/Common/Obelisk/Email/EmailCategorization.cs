namespace TorroZo.Common.Obelisk.Email;

/// <summary>Category an e-mail is sorted into</summary>
public enum EmailCategoryType
{
    Unknown,
    Focus,
    Urgent,
    Important,
    Work,
    Personal,
    Marketing,
    Social,
    Newsletter,
    Promotion,
    Update,
    Forum,
    Travel,
    Finance,
    Shopping
}

/// <summary>Category given to an e-mail, with its tags (comma-joined) and probabilities ("Type:p;...")</summary>
public class EmailCategory : BaseEntity
{
    public DbObjectId? EmailMessageId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    public string Probabilities { get; set; } = string.Empty;
    public EmailCategoryType CategoryType { get; set; }
    public double Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Tag that can be given to e-mails</summary>
public class EmailTag : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Counts of categorised e-mails</summary>
public class CategorizationStats
{
    public int TotalEmails { get; set; }
    public int FocusEmails { get; set; }
    public int OtherEmails { get; set; }
    public Dictionary<EmailCategoryType, int> CategoryCounts { get; set; } = new();
    public Dictionary<string, int> TagCounts { get; set; } = new();
    public double Accuracy { get; set; }
    public DateTime LastUpdated { get; set; }
}

/// <summary>A labelled e-mail text the categorisation model is trained on</summary>
public class AiTrainingData : BaseEntity
{
    public DbObjectId? EmailMessageId { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsSpam { get; set; }
    public TorroZo.Common.Obelisk.AntiSpam.SpamType SpamType { get; set; }
    /// <summary>Category the user confirmed: the label the model learns</summary>
    public EmailCategoryType CategoryType { get; set; }
    public DateTime FeedbackDate { get; set; }
    public DateTime CreatedAt { get; set; }
}
