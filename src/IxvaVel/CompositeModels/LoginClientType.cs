/*
 * Client kinds a login comes from, each with a Description for display.
 */
using System.ComponentModel;

namespace IxvaVel.CompositeModels;

public enum LoginClientType
{
    [Description("网页")]
    Web = 1,
    [Description("手机App")]
    App = 2,
    [Description("小程序")]
    MiniProgram = 3
}
