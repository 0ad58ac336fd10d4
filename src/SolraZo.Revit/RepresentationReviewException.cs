/*
 * Exception that carries the id of the element whose geometry needs review and the reason, which
 * defaults to an unsupported shape.
 */
using SolraZo.Core;
using System;
namespace SolraZo.Revit;
internal sealed class RepresentationReviewException : Exception
{
    public RepresentationReviewException(long id, string detail, RepresentationReason reason = RepresentationReason.UnsupportedShape) : base(detail)
    {
        ElementId = id; Reason = reason;
    }
    public long ElementId { get; }
    public RepresentationReason Reason { get; }
}
