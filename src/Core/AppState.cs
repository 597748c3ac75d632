/*
 * Declares plain enumerations for app categories, overlay phases, onboarding steps, recognition
 * engines and rewrite modes, with no behavior attached.
 */
using System.Windows;
using System.Windows.Threading;

namespace ValriNor.Core;

public enum AppCategory
{
    /// <summary>
    /// Other is value 0, so an unset AppCategory reads as Other.
    /// </summary>
    Other,
    Chat,
    Email,
    Code,
    Terminal,
    Documents,
    AiAssistant
}

public enum OverlayPhase
{
    Hidden,
    Handle,
    Recording,
    Working,
    Inserted,
    Notice,
    Result,
    Error
}

public enum OnboardingStep
{
    Permissions,
    Microphone,
    Shortcut,
    Practice,
    Ready
}

public enum RecognitionEngine
{
    OpenAIPost,
    OpenAILive,
    AssemblyAI
}

public enum RewriteMode
{
    Full,
    Light,
    None,
    Local
}
