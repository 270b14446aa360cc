/*
 * Plain data holder for one recently watched entry: its type, IDs, name and image, plus progress
 * as a whole percent and a playback position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views;

public class RecentlyWatchedViewModel
{
    public string Type { get; set; }
    public string Id { get; set; }
    public string SeriesId { get; set; }
    public string CategoryId { get; set; }
    public string Name { get; set; }
    public string Image { get; set; }
    public int ProgressPercent { get; set; }
    public long Position { get; set; }
}
