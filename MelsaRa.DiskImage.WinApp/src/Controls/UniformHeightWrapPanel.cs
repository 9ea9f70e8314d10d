using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    /// <summary>
    /// A <see cref="Panel"/> that arranges items left to right, row by row, in a grid of
    ///     equal-width cells. The column count is derived from <see cref="MinItemWidth"/>
    ///     (each cell is at least that wide where the width allows; at least one column).
    ///
    /// Every row is as tall as the tallest item, so cards line up. Collapsed children are
    ///     skipped entirely, which keeps positions continuous as conditional sections
    ///     in the view are shown or hidden.
    ///
    /// <see cref="HorizontalSpacing"/> and <see cref="VerticalSpacing"/> (16px by default)
    ///     separate the cells.
    ///
    /// Orientation is a pass-through for XAML tooling; layout is always left-to-right.
    /// </summary>
    public sealed class UniformHeightWrapPanel : Panel
    {
        /// <summary>
        /// AffectsMeasure because the column count and cell width come from this value.
        /// </summary>
        public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(nameof(MinItemWidth), typeof(double)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(340.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinItemWidth
        {
            get => (double)GetValue(MinItemWidthProperty);
            set => SetValue(MinItemWidthProperty, value);
        }

        public static readonly DependencyProperty HorizontalSpacingProperty = DependencyProperty.Register(nameof(HorizontalSpacing), typeof(double)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double HorizontalSpacing
        {
            get => (double)GetValue(HorizontalSpacingProperty);
            set => SetValue(HorizontalSpacingProperty, value);
        }

        public static readonly DependencyProperty VerticalSpacingProperty = DependencyProperty.Register(nameof(VerticalSpacing), typeof(double)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double VerticalSpacing
        {
            get => (double)GetValue(VerticalSpacingProperty);
            set => SetValue(VerticalSpacingProperty, value);
        }

        /// <summary>
        /// Only the arrange pass reads this, so it does not need a new measure.
        /// </summary>
        public static readonly DependencyProperty StretchLastRowProperty = DependencyProperty.Register(nameof(StretchLastRow), typeof(bool)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// When true (default) the final row's cells are widened to fill the panel width; when
        ///     false they keep the shared cell width and the row is simply left-aligned.
        /// </summary>
        public bool StretchLastRow
        {
            get => (bool)GetValue(StretchLastRowProperty);
            set => SetValue(StretchLastRowProperty, value);
        }

        public static readonly DependencyProperty MaxColumnsProperty = DependencyProperty.Register(nameof(MaxColumns), typeof(int)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Upper bound on columns per row. 0 (default) means no cap — the column count is
        ///     fully width-driven.
        /// </summary>
        public int MaxColumns
        {
            get => (int)GetValue(MaxColumnsProperty);
            set => SetValue(MaxColumnsProperty, value);
        }

        // Pass-through only: surfaces WrapPanel.Orientation for designers/tooling.
        // Layout is always horizontal regardless of the chosen value.
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation)
            , typeof(Orientation)
            , typeof(UniformHeightWrapPanel)
            , new FrameworkPropertyMetadata(Orientation.Horizontal));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>Counts children that will actually take layout space.</summary>
        private int VisibleChildCount()
        {
            var count = 0;
            foreach (UIElement c in InternalChildren)
            {
                if (c is { Visibility: not Visibility.Collapsed }) count++;
            }

            return count;
        }

        /// <summary>
        /// Column count for the given content width: as many <see cref="MinItemWidth"/> cells as
        /// fit (at least 1), capped by <see cref="MaxColumns"/> and by the item count.
        /// </summary>
        private int ComputeColumns(double availableWidth, int itemCount)
        {
            // Never returns 0; callers divide by the column count.
            if (itemCount <= 0) return 1;

            int columns;
            var minW = MinItemWidth;
            if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth) || availableWidth <= 0 || minW <= 0)
            {
                // Unconstrained width: a single row holding everything.
                columns = itemCount;
            }
            else
            {
                var h = HorizontalSpacing;
                // Adding one gap to the width accounts for n cells having only n-1 gaps: width
                // 1000, spacing 16, min 340 gives floor(1016 / 356) = 2 columns.
                columns = (int)Math.Floor((availableWidth + h) / (minW + h));
            }

            // Fewer items than fitting columns widens the cells instead of leaving empty columns:
            // 1 item in 1000px gets a single full-width cell.
            if (columns > itemCount) columns = itemCount;

            var max = MaxColumns;
            if (max > 0 && columns > max) columns = max;

            // Width narrower than MinItemWidth floors to 0; one column then takes the whole width,
            // below MinItemWidth.
            if (columns < 1) columns = 1;
            return columns;
        }

        /// <summary>
        /// The shared cell width for a given column count: divides the width left over after
        /// spacing by the columns, so cells grow to span the row. Unconstrained width keeps
        /// <see cref="MinItemWidth"/>.
        /// </summary>
        private double ComputeItemWidth(double availableWidth, int columns)
        {
            if (columns < 1) columns = 1;

            if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth) || availableWidth <= 0)
                return MinItemWidth;

            var usable = availableWidth - HorizontalSpacing * (columns - 1);
            var derived = usable / columns;
            // Falls back to MinItemWidth when the spacing alone uses up the width.
            return derived > 0 ? derived : MinItemWidth;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var count = VisibleChildCount();
            if (count == 0) return new Size(0, 0);

            var width = constraint.Width;
            var cols = ComputeColumns(width, count);
            var itemWidth = ComputeItemWidth(width, cols);
            // Unbounded height lets DesiredSize report each child's natural height at the cell
            // width.
            var infinite = new Size(itemWidth, double.PositiveInfinity);

            var rowHeight = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                if (child is not { Visibility: not Visibility.Collapsed }) continue;
                child.Measure(infinite);
                if (child.DesiredSize.Height > rowHeight) rowHeight = child.DesiredSize.Height;
            }

            var rows = (int)Math.Ceiling(count / (double)cols);
            // 5 items in 2 columns make 3 rows: 3 row heights plus 2 gaps.
            var totalHeight = rows * rowHeight + (rows - 1) * VerticalSpacing;
            // With unconstrained width the panel asks for one row's width; otherwise it claims the
            // full width given.
            return new Size(double.IsInfinity(width) || double.IsNaN(width)
                ? cols * itemWidth + (cols - 1) * HorizontalSpacing
                : width, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var count = VisibleChildCount();
            if (count == 0) return finalSize;

            var cols = ComputeColumns(finalSize.Width, count);
            var itemWidth = ComputeItemWidth(finalSize.Width, cols);

            // Tallest visible child sets the uniform row height.
            var rowHeight = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                if (child is not { Visibility: not Visibility.Collapsed }) continue;
                var ds = child.DesiredSize;
                if (ds.Height > rowHeight) rowHeight = ds.Height;
            }

            var hGap = HorizontalSpacing;
            var vGap = VerticalSpacing;

            // If the content is shorter than the assigned panel space,
            // stretch rows to fill the panel height too (keeps everything uniform).
            var rows = (int)Math.Ceiling(count / (double)cols);
            var naturalHeight = rows * rowHeight + (rows - 1) * vGap;
            // Rows grow to fill spare height: 500px, 2 rows and a 16px gap give rows of 242px.
            if (rows > 0 && finalSize.Height > naturalHeight)
                rowHeight = (finalSize.Height - (rows - 1) * vGap) / rows;

            // 5 items in 2 columns: 5 - 2 * 2 = 1 item on the last row.
            var inLast = count - (rows - 1) * cols; // items on the final row (== cols if full)

            var i = 0;
            foreach (UIElement child in InternalChildren)
            {
                if (child is not { Visibility: not Visibility.Collapsed }) continue;

                // i counts only visible children, so collapsed ones leave no empty cell.
                var row = i / cols;
                var col = i % cols;

                // StretchLastRow spreads a partial last row edge to edge; off, the
                // partial row keeps the shared cell width and hangs left-aligned.
                var cellWidth = row == rows - 1 && inLast != cols && StretchLastRow
                    ? ComputeItemWidth(finalSize.Width, inLast)
                    : itemWidth;

                // The last row uses its own cell width, so stretched cells do not line up with the
                // columns above.
                var x = col * (cellWidth + hGap);
                var y = row * (rowHeight + vGap);

                child.Arrange(new Rect(x, y, cellWidth, rowHeight));
                i++;
            }

            return finalSize;
        }
    }
}
