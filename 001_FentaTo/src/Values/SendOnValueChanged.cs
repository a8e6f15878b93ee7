/*
 * Send-on-change setting with Disabled and Enabled, plus an Always mode that has its own explicit
 * number.
 */
using log4net;

namespace FentaTo.Values;

public enum SendOnValueChanged
{
    Disabled,
    Enabled,
    Always = 666
}
