/*
 * Describes a fill that is solid, linear or radial. Each factory sets Type and the fields that
 * type reads, and leaves every other property at its default. Each instance owns its own
 * GradientStops list, so adding stops to one config never changes another.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VeldeZa.Tools;

/// <summary>
/// 颜色配置类 - 支持单一颜色或渐变色
/// </summary>
public class ColorConfig
{
    /// <summary>
    /// 颜色类型：单一颜色或渐变
    /// </summary>
    public GradientType Type { get; set; }

    /// <summary>
    /// 单一颜色（当Type=Solid时使用）
    /// </summary>
    public Color SolidColor { get; set; } = Colors.Black;

    /// <summary>
    /// 渐变颜色点列表（当Type=Gradient时使用）
    /// </summary>
    public List<GradientStop> GradientStops { get; set; } = new List<GradientStop>();

    /// <summary>
    /// 渐变方向
    /// </summary>
    public GradientDirection Direction { get; set; }

    /// <summary>
    /// 自定义渐变方向起点（当Direction=Custom时使用）
    /// </summary>
    public System.Windows.Point CustomStartPoint { get; set; } = new System.Windows.Point(0, 0);

    /// <summary>
    /// 自定义渐变方向终点（当Direction=Custom时使用）
    /// </summary>
    public System.Windows.Point CustomEndPoint { get; set; } = new System.Windows.Point(1, 1);

    // 径向渐变属性（当Type=Radial时使用）
    /// <summary>
    /// 径向渐变中心点
    /// </summary>
    public System.Windows.Point RadialCenter { get; set; } = new System.Windows.Point(0.5, 0.5);

    /// <summary>
    /// 径向渐变X半径
    /// </summary>
    public double RadialRadiusX { get; set; } = 0.5;

    /// <summary>
    /// 径向渐变Y半径  
    /// </summary>
    public double RadialRadiusY { get; set; } = 0.5;

    /// <summary>
    /// 创建单一颜色配置
    /// </summary>
    public static ColorConfig CreateSolid(Color color)
    {
        // Direction keeps the enum's default value and GradientStops stays empty.
        return new ColorConfig
        {
            Type = GradientType.Solid,
            SolidColor = color
        };
    }

    /// <summary>
    /// 创建线性渐变配置
    /// </summary>
    public static ColorConfig CreateLinearGradient(GradientDirection direction, params (Color color, double offset)[] stops)
    {
        // Stops are added in the given order; their offsets are neither checked nor sorted, and
        // passing none leaves the list empty.
        var config = new ColorConfig
        {
            Type = GradientType.Linear,
            Direction = direction
        };

        foreach (var (color, offset) in stops)
        {
            config.GradientStops.Add(new GradientStop(color, offset));
        }

        return config;
    }

    /// <summary>
    /// 创建径向渐变配置
    /// </summary>
    public static ColorConfig CreateRadialGradient(System.Windows.Point center, double radiusX, double radiusY, params (Color color, double offset)[] stops)
    {
        // Direction is set to Radial as well, so code that switches on Direction also sees a
        // radial fill.
        var config = new ColorConfig
        {
            Type = GradientType.Radial,
            Direction = GradientDirection.Radial,
            RadialCenter = center,
            RadialRadiusX = radiusX,
            RadialRadiusY = radiusY
        };

        foreach (var (color, offset) in stops)
        {
            config.GradientStops.Add(new GradientStop(color, offset));
        }

        return config;
    }
}
