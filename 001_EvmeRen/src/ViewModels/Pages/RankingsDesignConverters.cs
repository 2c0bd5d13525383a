/*
 * Two WPF binding converters for a rankings view. The bar converter turns user, owned and playtime
 * values into a star-sized GridLength: the fraction is clamped to 0.02–1, and a "rest" parameter
 * returns its complement so a pair of columns splits the row. The chip converter reports whether a
 * tab index equals a chip's numeric parameter. Each exposes one shared Instance.
 */
namespace EvmeRen.ViewModels.Pages
{
    /// <summary>막대 비율을 Star <c>GridLength</c>로 변환 — <c>Min</c> 스타 비율 보장, <c>"rest"</c>이면 남은 쪽 배분.</summary>
    public sealed class RankingsDesignBarStarConverter : System.Windows.Data.IMultiValueConverter
    {
        public static readonly RankingsDesignBarStarConverter Instance = new();

        /// <summary>
        /// The bar fraction is clamped to this range, so even a zero ratio leaves a visible sliver.
        /// </summary>
        private const double MinFraction = 0.02;
        private const double MaxFraction = 1.0;

        public object Convert(
            object[] values,
            System.Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            var users = ToDouble(values is { Length: > 0 } ? values[0] : null);
            var owned = ToDouble(values is { Length: > 1 } ? values[1] : null);
            var playtime = ToDouble(values is { Length: > 2 } ? values[2] : null);
            // Hours mode is on only when a fourth value is a boxed true; anything else falls back
            // to the owned ratio.
            bool useHours =
                values is { Length: > 3 }
                && values[3] is bool b
                && b;

            double barFrac;
            // Example: users 30 and owned 120 give 0.25; in hours mode, playtime 90 and users 30
            // give 3.0, which is clamped to 1.0.
            if (useHours)
                barFrac = users > 0 ? playtime / users : 0;
            else
                barFrac = owned > 0 ? users / owned : 0;

            // An infinite input can still make the quotient non-finite, so it is reset before
            // clamping.
            if (double.IsNaN(barFrac) || double.IsInfinity(barFrac))
                barFrac = 0;
            if (barFrac < MinFraction)
                barFrac = MinFraction;
            if (barFrac > MaxFraction)
                barFrac = MaxFraction;

            var isRest =
                string.Equals(parameter?.ToString(), "rest", System.StringComparison.OrdinalIgnoreCase);
            // With barFrac 0.25 the "rest" column gets 0.75, so the bar and rest columns share one
            // star.
            double portion = isRest ? 1.0 - barFrac : barFrac;
            if (portion < 0)
                portion = 0;

            return new System.Windows.GridLength(portion, System.Windows.GridUnitType.Star);
        }

        /// <summary>
        /// Boxed numbers are widened, and other objects are parsed with the invariant culture; null
        /// or unparsable input yields 0.
        /// </summary>
        private static double ToDouble(object o)
        {
            return o switch
            {
                long l => l,
                int i => i,
                double d => d,
                float f => f,
                null => 0,
                _ => double.TryParse(
                    o.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var p)
                    ? p
                    : 0
            };
        }

        public object[] ConvertBack(
            object value,
            System.Type[] targetTypes,
            object parameter,
            System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    /// <summary>상단 탭의 <c>SelectedIndex</c>와 각 칩의 <c>CommandParameter</c> 비교.</summary>
    public sealed class RankingsDesignChipCheckedConverter : System.Windows.Data.IValueConverter
    {
        public static readonly RankingsDesignChipCheckedConverter Instance = new();

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not int or long count as index 0.
            var i = value switch
            {
                int v            => v,
                long v           => (int)v,
                _                => 0
            };
            var p = 0;
            if (parameter is not null)
            {
                // A failed parse leaves p at 0, so a null or non-numeric parameter matches index
                // 0.
                _ = int.TryParse(parameter.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out p);
            }
            return i == p;
        }

        /// <summary>
        /// UnsetValue tells the binding that no value flows back to the source.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }
}
