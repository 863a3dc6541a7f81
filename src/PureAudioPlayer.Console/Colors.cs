/*
 * Maps each console output role, such as errors, headers and progress, to a ConsoleColor value.
 */
using System;

namespace PureAudioPlayer.Console
{
    enum Colors
    {
        Error=ConsoleColor.Red,
        Highlight = ConsoleColor.White,
        Lowlight=ConsoleColor.DarkGray,
        Pure=ConsoleColor.Magenta,
        Header=ConsoleColor.Green,
        Progress=ConsoleColor.DarkGray,
        Info=ConsoleColor.Yellow
    }
}
