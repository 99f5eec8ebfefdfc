/*
 * Supplies a WPF easing curve built from two decaying exponentials; setting EaseIn makes the base
 * class return EaseInCore unmirrored.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
namespace Age.Client;

internal sealed class ExpoSnappyEase : EasingFunctionBase
{
	public ExpoSnappyEase() => EasingMode = EasingMode.EaseIn;
	protected override double EaseInCore(double t)
	{
		if (t <= 0) return 0;
		if (t >= 1) return 1;
		const double A = -30;
		double root = Math.Sqrt(68), r1 = (A + root) / 1.6, r2 = (A - root) / 1.6;
		// At t = 0 the bracket equals r2 − r1, so the result is 1 − 1 = 0, which matches the clamp
		// above.
		return 1 - ((r2 * Math.Exp(r1 * t * 0.42)) - (r1 * Math.Exp(r2 * t * 0.42))) / (r2 - r1);
	}
	protected override Freezable CreateInstanceCore() => new ExpoSnappyEase();
}
