namespace Mup.Core.Rules;

/// <summary>What a rule line, or a folder it names, gets wrong.</summary>
public enum RuleWarningCode
{
    NoAt,
    BadFolderName,
    BadItem,
    EmptyItem,
    TrailingStar,
    WildcardExtension,
    PatternWithoutDot,
    Duplicate,
    Typo,
    CautionExtension,
    FileWithSameName,
    FolderIsLink,
}
