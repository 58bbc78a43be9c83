/*
 * Lists the nine ink drawing tools: pen, shapes, text and eraser.
 */
namespace LansaLin.Receiver.Mac;

internal enum TeacherInkTool { Pen, Line, Arrow, Rectangle, Ellipse, FilledRectangle, FilledEllipse, Text, Eraser }
