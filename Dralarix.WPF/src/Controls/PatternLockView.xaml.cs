/*
 * Records a nine-dot pattern drawn with the mouse. A press on the pad starts a new sequence,
 * entering further dots adds them, and releasing the button or leaving the pad ends the drag. The
 * sequence lives in _sequence and is written to the two-way Pattern property as dash-joined dot
 * numbers; setting Pattern from outside parses it back into the same list. Render rebuilds the dot
 * styles, connecting path, trail line and text from _sequence after each change. IsReadOnly blocks
 * input, hides the clear button and numbers the dots in drawing order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dralarix.WPF.Controls;

/// <summary>
/// عنصر تحكم قفل النمط بالسحب (Pattern Lock) مشابه لخاصية النقاط والخطوط.
/// يجمع الماوس تسلسل نقاط معين (1 إلى 9) لتدوينه كنص (مثلاً: "1-2-3-5").
/// </summary>
public partial class PatternLockView : UserControl
{
    private const string Separator = "-";
    /// <summary>
    /// Sequences shorter than this are discarded when drawing ends, so tapping a single dot
    /// publishes an empty pattern.
    /// </summary>
    private const int MinimumDots = 2;
    private const string EmptyHint = "ارسم النمط بالماوس";

    public static readonly DependencyProperty PatternProperty = DependencyProperty.Register(
        nameof(Pattern),
        typeof(string),
        typeof(PatternLockView),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPatternChanged));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly),
        typeof(bool),
        typeof(PatternLockView),
        new PropertyMetadata(false, (d, _) => ((PatternLockView)d).ApplyReadOnly()));

    private readonly Grid[] _cells = new Grid[9];
    private readonly List<int> _sequence = new();
    private bool _isDrawing;
    /// <summary>
    /// True only while Publish assigns Pattern, so OnPatternChanged skips the echo instead of
    /// rebuilding a sequence that is already on screen.
    /// </summary>
    private bool _isPublishing;

    public PatternLockView()
    {
        InitializeComponent();

        // إنشاء الخلايا ووضعها في الشبكة بترتيب قرص الهاتف (1-9):
        // كل خلية تحوي نقطتين متراكبتين (هالة خارجية + نقطة داخلية) ليتغير شكلهما معاً.
        for (var index = 0; index < _cells.Length; index++)
        {
            // Tag holds the dot number, 1 to 9, that the handlers read back. The transparent
            // background makes the whole cell hit-testable, not just its ellipses.
            var cell = new Grid
            {
                Background = Brushes.Transparent,
                Tag = index + 1
            };

            // Child order is fixed: ring at index 0, dot at 1 and order text at 2, and Render
            // casts by these indices.
            cell.Children.Add(new Ellipse());
            cell.Children.Add(new Ellipse());

            cell.Children.Add(new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });

            cell.MouseEnter += OnDotMouseEnter;
            _cells[index] = cell;
            DotsGrid.Children.Add(cell);
        }

        // This first render runs before layout, so CenterOf returns the default point;
        // OnPadSizeChanged redraws once the cells have sizes.
        Render();
    }

    /// <summary>للعرض فقط: لا سحب ولا مسح عند التفعيل.</summary>
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    private void ApplyReadOnly()
    {
        // With Pad not hit-testable, neither it nor anything inside it receives mouse input, which
        // stops drawing.
        Pad.IsHitTestVisible = !IsReadOnly;
        Pad.Cursor = IsReadOnly ? null : Cursors.Hand;
        ClearButton.Visibility = IsReadOnly ? Visibility.Collapsed : Visibility.Visible;

        // Re-rendered because read-only mode changes the start-dot style and the order numbers.
        Render();
    }

    /// <summary>نصّ التسلسل الكامل مفصولاً بشرطات، مثال: "1-2-3-5".</summary>
    public string Pattern
    {
        get => (string)GetValue(PatternProperty);
        set => SetValue(PatternProperty, value);
    }

    private static void OnPatternChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // التعديل من الخارج يغيّر الرسم، أما Pattern المدوَّن داخل السحب فهو صدى لرسمٍ سبق عرضه.
        if (d is not PatternLockView view || view._isPublishing)
        {
            return;
        }

        // An outside assignment cancels any drag in progress.
        view._isDrawing = false;
        view._sequence.Clear();

        foreach (var token in ((string)e.NewValue ?? string.Empty).Split(Separator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens that are not numbers 1 to 9, or that repeat an earlier dot, are dropped:
            // "1-1-x-12-3" yields 1, 3. Skipped middle dots are not added here, unlike AddDot.
            if (int.TryParse(token, out var dot) && dot is >= 1 and <= 9 && !view._sequence.Contains(dot))
            {
                view._sequence.Add(dot);
            }
        }

        view.Render();
    }

    private void OnPadMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDrawing = true;
        // Each press starts from scratch, and the pressed dot is added directly because MouseEnter
        // does not fire for a cell the pointer is already inside.
        _sequence.Clear();

        // Walks up from the clicked ellipse or text to its cell; a press between dots starts an
        // empty sequence.
        if (FindCell(e.OriginalSource as DependencyObject) is Grid cell)
        {
            AddDot((int)cell.Tag);
        }

        Render();
        e.Handled = true;
    }

    private void OnDotMouseEnter(object sender, MouseEventArgs e)
    {
        if (_isDrawing && e.LeftButton == MouseButtonState.Pressed)
        {
            AddDot((int)((Grid)sender).Tag);
        }
    }

    private void OnPadMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDrawing || _sequence.Count == 0)
        {
            return;
        }

        // The trail runs from the last added dot to the cursor, both in LinesLayer coordinates so
        // it lines up with PatternPath.
        var last = CenterOf(_sequence[^1]);
        var cursor = e.GetPosition(LinesLayer);

        TrailLine.X1 = last.X;
        TrailLine.Y1 = last.Y;
        TrailLine.X2 = cursor.X;
        TrailLine.Y2 = cursor.Y;
        TrailLine.Visibility = Visibility.Visible;
    }

    private void OnPadMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => FinishDrawing();

    /// <summary>
    /// Leaving the pad ends the drag just as releasing the button does.
    /// </summary>
    private void OnPadMouseLeave(object sender, MouseEventArgs e) => FinishDrawing();

    private void OnPadSizeChanged(object sender, SizeChangedEventArgs e) => Render();

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        _isDrawing = false;
        _sequence.Clear();
        // Publishes an empty string so a bound Pattern is cleared too.
        Publish();
        Render();
    }

    private void AddDot(int dot)
    {
        // Duplicates are ignored, so passing back over a used dot leaves the sequence unchanged.
        if (_sequence.Contains(dot))
        {
            return;
        }

        if (_sequence.Count > 0)
        {
            // لا يجوز القفز فوق نقطة غير مستخدمة: إن كان الخط يمر بمنتصف نقطة بينهما تُمنح الأخيرة له.
            // وبما أن كل نقطة تفصل نظيريها اللذين يبعدان نقطتين عنها، فلا حاجة للتكرار هنا.
            var last = _sequence[^1];
            var (lastRow, lastColumn) = ((last - 1) / 3, (last - 1) % 3);
            var (row, column) = ((dot - 1) / 3, (dot - 1) % 3);

            // A middle dot exists only when both the row sums and the column sums are even, which
            // means the two dots are two apart. From 1 (0,0) to 9 (2,2) gives middle 1*3+1+1 = 5,
            // and from 1 to 3 gives 2. From 1 to 8 (2,1) has an odd column sum, so no dot is
            // inserted.
            if ((lastRow + row) % 2 == 0 && (lastColumn + column) % 2 == 0)
            {
                var middle = (lastRow + row) / 2 * 3 + (lastColumn + column) / 2 + 1;

                // A middle dot that was already used is crossed without being added again.
                if (!_sequence.Contains(middle))
                {
                    _sequence.Add(middle);
                }
            }
        }

        _sequence.Add(dot);
        Render();
    }

    private void FinishDrawing()
    {
        if (!_isDrawing)
        {
            return;
        }

        _isDrawing = false;

        // A drag that touched fewer than two dots is cleared and published as empty.
        if (_sequence.Count < MinimumDots)
        {
            _sequence.Clear();
        }

        Publish();
        Render();
    }

    private void Publish()
    {
        _isPublishing = true;

        // The finally block resets the flag even if the assignment throws, so later outside
        // changes are not ignored.
        try
        {
            Pattern = string.Join(Separator, _sequence);
        }
        finally
        {
            _isPublishing = false;
        }
    }

    private void Render()
    {
        for (var i = 0; i < _cells.Length; i++)
        {
            var position = _sequence.IndexOf(i + 1);
            var inPattern = position >= 0;
            // Only in read-only mode is the first dot styled as the start and each dot labelled
            // with its 1-based order: the sequence 5, 1, 9 labels dot 5 "1", dot 1 "2" and dot 9
            // "3".
            var isStart = IsReadOnly && position == 0;

            ((Ellipse)_cells[i].Children[0]).Style = (Style)Resources[isStart ? "PatternRingStart" : inPattern ? "PatternRingActive" : "PatternRing"];
            ((Ellipse)_cells[i].Children[1]).Style = (Style)Resources[isStart ? "PatternDotStart" : inPattern ? "PatternDotActive" : "PatternDot"];
            ((TextBlock)_cells[i].Children[2]).Text = IsReadOnly && inPattern ? (position + 1).ToString() : string.Empty;
        }

        // A path needs at least two points, so a single dot draws no line.
        if (_sequence.Count > 1)
        {
            var figure = new PathFigure { StartPoint = CenterOf(_sequence[0]), IsFilled = false };

            foreach (var dot in _sequence.Skip(1))
            {
                figure.Segments.Add(new LineSegment(CenterOf(dot), isStroked: true));
            }

            PatternPath.Data = new PathGeometry(new[] { figure });
        }
        else
        {
            PatternPath.Data = null;
        }

        // During a drag the trail stays visible so OnPadMouseMove can keep moving it.
        if (!_isDrawing)
        {
            TrailLine.Visibility = Visibility.Collapsed;
        }

        // The displayed text uses spaced dashes, unlike the stored Pattern.
        SequenceText.Text = _sequence.Count > 0 ? string.Join(" - ", _sequence) : EmptyHint;
    }

    /// <summary>مركز النقطة داخل طبقة الخطوط.</summary>
    private Point CenterOf(int dot)
    {
        var cell = _cells[dot - 1];

        // Before layout ActualWidth is 0, and the default point (0,0) is returned instead of
        // translating; the SizeChanged re-render corrects it.
        return cell.ActualWidth > 0
            ? cell.TranslatePoint(new Point(cell.ActualWidth / 2, cell.ActualHeight / 2), LinesLayer)
            : default;
    }

    private Grid FindCell(DependencyObject element)
    {
        // Stops at Pad so the walk never leaves the control. Array.IndexOf confirms that a Grid is
        // one of the dot cells and not some other Grid; otherwise null is returned.
        while (element is not null && element != Pad)
        {
            if (element is Grid grid && Array.IndexOf(_cells, grid) >= 0)
            {
                return grid;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return null;
    }
}
