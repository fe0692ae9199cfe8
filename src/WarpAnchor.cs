/*
 * Pairs a source-audio time in seconds with a target timeline beat.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

public sealed record WarpAnchor(double SourceSeconds, double TargetBeat);
