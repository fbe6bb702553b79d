/*
 * Defines the key press and release phases and the sound groups that packs assign samples to.
 */
namespace ClackBack.Windows.Core;

public enum KeyPhase
{
    Down,
    Up
}

public enum SoundGroup
{
    Regular,
    Space,
    Enter,
    Delete,
    Modifier,
    TabCaps,
    Arrows,
    Escape,
    Function,
    MouseLeft,
    MouseRight,
    MouseOther
}
