/*
 * Byte-backed drawing style codes, running from NONE at zero to ARROW at eight.
 */
namespace LansaLin.Screen;
internal enum DrawStyleType : byte { NONE = 0, FOLLOW = 1, LINE = 2, RECT = 3, ELLIPSE = 4, F_RECT = 5, F_ELLIPSE = 6, TEXT = 7, ARROW = 8 }
