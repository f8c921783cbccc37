/*
 * Status of a shared page; Ok is the zero and default value.
 */
namespace Zaltavik.Core.Sharing;

public enum SharedPageStatus
{
    Ok,

    Stopped,

    Unavailable,

    Gone
}
