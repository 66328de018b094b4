/*
 * Declares an event delegate taking a sender and IconEditorEventArgs, and two enums of explicitly
 * numbered codes: a coarse category list and a finer action list.
 */
namespace IconCtrl
{
    /// <summary>
    /// Handlers receive the raising object as sender and the event data in e.
    /// </summary>
    public delegate void IconEditorEventHandler(object sender, IconEditorEventArgs e);

    /// <summary>
    /// Values run 0 to 9 without gaps, each set explicitly, so reordering members keeps their
    /// integers.
    /// </summary>
    public enum HistoryCode
    {
        Add           =  0,
        Delete        =  1,
        Move          =  2,
        ZIndex        =  3,
        Grouping      =  4,
        Change        =  5,
        Port          =  6,
        Anchor        =  7,
        Label         =  8,
        Group         =  9,
    }

    /// <summary>
    /// Values run 0 to 34 without gaps; shared names differ in number from HistoryCode, for example
    /// Group is 9 there but 33 here.
    /// </summary>
    public enum HistorySubcode
    {
        Add           =  0,
        Insert        =  1,
        Delete        =  2,
        Move          =  3,
        Resize        =  4,
        Rename        =  5,
        Lower         =  6,
        Raise         =  7,
        RotateLeft    =  8,
        RotateRight   =  9,
        FlipX         = 10,
        FlipY         = 11,
        Rotate180     = 12,
        Scale         = 13,
        GroupBegin    = 14,
        GroupEnd      = 15,
        Stroke        = 16,
        Thickness     = 17,
        Dash          = 18,
        Fill          = 19,
        Align         = 20,
        TextType      = 21,
        TextContents  = 22,
        TextSize      = 23,
        ArrowAdd      = 24,
        ArrowRemove   = 25,
        ArrowSize     = 26,
        IOtype        = 27,
        PortType      = 28,
        AutoStream    = 29,
        Motion        = 30,
        Handle        = 31,
        Param         = 32,
        Group         = 33,
        Ungroup       = 34
    }
}
