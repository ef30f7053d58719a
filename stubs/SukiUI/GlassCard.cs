// Stand-in for the SukiUI library (not served here): GlassCard, a rounded translucent card.
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace SukiUI.Controls
{
    /// <summary>A rounded card (SukiCardBackground, faint border) around its content.</summary>
    public class GlassCard : ContentControl
    {
        protected override Type StyleKeyOverride => typeof(GlassCard);

        internal static readonly FuncControlTemplate<GlassCard> Template_ = new((c, scope) =>
        {
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentTemplateProperty),
                [!ContentPresenter.BackgroundProperty] = new TemplateBinding(BackgroundProperty),
                [!ContentPresenter.BorderBrushProperty] = new TemplateBinding(BorderBrushProperty),
                [!ContentPresenter.BorderThicknessProperty] = new TemplateBinding(BorderThicknessProperty),
                [!ContentPresenter.CornerRadiusProperty] = new TemplateBinding(CornerRadiusProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(PaddingProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(VerticalContentAlignmentProperty),
            };
            presenter.RegisterInNameScope(scope);
            return presenter;
        });
    }
}
