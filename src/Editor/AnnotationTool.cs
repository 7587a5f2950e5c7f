/*
 * Names the editor's tools; CaptureOverlay's tool column sets one on the AnnotationSurface, which
 * picks its gesture by it.
 */
namespace BravaNo.Editor;

public enum AnnotationTool { Select, Pencil, Line, Arrow, Rectangle, Highlight, Text, Blur }
