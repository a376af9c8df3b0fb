/*
 * Draws the rope as one quadratic curve, first as a dark 4-px shadow and then as a 2-px tan
 * gradient on top.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace WatchLock;

sealed class RopeDrawing:FrameworkElement{
protected override void OnRender(DrawingContext drawing){
var width=ActualWidth;var geometry=new StreamGeometry();
// The control point sits below y = 14 by 2·min(26, width·0.018), so a 1000-px width gives 50.
using(var context=geometry.Open()){context.BeginFigure(new Point(0,RopeLayout.Y(0,width)),false,false);context.QuadraticBezierTo(new Point(width/2,14+2*Math.Min(26,width*.018)),new Point(width,14),true,false);}
drawing.DrawGeometry(null,new Pen(new SolidColorBrush(Color.FromArgb(130,15,12,9)),4),geometry);
drawing.DrawGeometry(null,new Pen(new LinearGradientBrush(Color.FromRgb(204,184,145),Color.FromRgb(139,116,76),90),2),geometry);
}
}
