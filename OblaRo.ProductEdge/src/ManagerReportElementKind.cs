/*
 * Names three element kinds: text, line and rectangle.
 */
using System.Xml.Serialization;

namespace OblaRo.ProductEdge;

internal enum ManagerReportElementKind
{
    Text,
    Line,
    Rectangle
}
