/*
 * Describes one compound layer by position index, function, material name and width.
 */
using System;

namespace PelbeDex.Revit.Contracts;

public sealed record RevitCompoundLayer(int Index, string Function, string MaterialName, double Width);
