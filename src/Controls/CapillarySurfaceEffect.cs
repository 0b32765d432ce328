/*
 * Exposes a pixel shader, loaded once from an embedded .ps resource, as a WPF ShaderEffect with
 * one sampler input and three numeric parameters. Each dependency property pushes its value into a
 * fixed shader register, so the shader reads Progress from c0, Center from c2 and Extent from c3.
 * The constructor assigns the shared shader and sends every initial value once, because the
 * constant callbacks only fire on later changes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RadialMenuApp.Controls;

// Pixel shader effect for the curtain transition, driven by progress,
// center and extent.
public sealed class CapillarySurfaceEffect : ShaderEffect
{
    /// <summary>
    /// Frozen so that one instance can be shared by every effect.
    /// </summary>
    private static readonly PixelShader ClosingShader = CreateShader("CapillarySurface");

    /// <summary>
    /// Sampler register 0; when left unset it takes the element's own rendering as its input.
    /// </summary>
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(
        "Input",
        typeof(CapillarySurfaceEffect),
        0);

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        "Progress",
        typeof(double),
        typeof(CapillarySurfaceEffect),
        new UIPropertyMetadata(0d, PixelShaderConstantCallback(0)));

    public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
        "Center",
        typeof(Point),
        typeof(CapillarySurfaceEffect),
        new UIPropertyMetadata(new Point(0.5, 0.5), PixelShaderConstantCallback(2)));

    public static readonly DependencyProperty ExtentProperty = DependencyProperty.Register(
        "Extent",
        typeof(Point),
        typeof(CapillarySurfaceEffect),
        new UIPropertyMetadata(new Point(1, 1), PixelShaderConstantCallback(3)));

    private static PixelShader CreateShader(string name)
    {
        // SoftwareOnly makes WPF run the shader on the CPU instead of the GPU.
        var shader = new PixelShader
        {
            UriSource = new Uri($"pack://application:,,,/Radialy;component/Assets/Effects/{name}.ps", UriKind.Absolute),
            ShaderRenderMode = ShaderRenderMode.SoftwareOnly
        };
        shader.Freeze();
        return shader;
    }

    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public Point Center
    {
        get => (Point)GetValue(CenterProperty);
        set => SetValue(CenterProperty, value);
    }

    public Point Extent
    {
        get => (Point)GetValue(ExtentProperty);
        set => SetValue(ExtentProperty, value);
    }

    public CapillarySurfaceEffect()
    {
        PixelShader = ClosingShader;
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(ProgressProperty);
        UpdateShaderValue(CenterProperty);
        UpdateShaderValue(ExtentProperty);
    }
}
