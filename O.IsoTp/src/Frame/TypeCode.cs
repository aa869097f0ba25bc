/*
 * Its values 0 to 3 match the FrameCode constants of the four frame classes.
 */
namespace O.IsoTp.Frame;

public enum TypeCode
{
    SingleFrame,
    FirstFrame,
    ConsecutiveFrame,
    FlowControlFrame
}
