/*
 * Provides shared helpers for add-in dialogs, mostly forwarding to the Cpq.UI shell, chrome and
 * theme. AddinDialogLayout builds forms from a header, a scrolling form body, field groups,
 * bordered sections and a footer, and joins them with Mount. CreateBorderedSection also keeps its
 * frame as tall as its content as the content changes. AddinChrome builds primary and outline
 * buttons and can attach a click handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cpq.UI;

namespace Cpq.Addin.Gallery
{
    /// <summary>Раскладка диалогов надстроек — поверх общего оформления Cpq.UI (GalleryDialogShell, WorkspaceChrome, CpqTheme).</summary>
    public static class AddinDialogLayout
    {
        public static Font CaptionFont => CpqTheme.StatusFont;
        public static Font UiFont => CpqTheme.UiFont;
        public static Color Cta => CpqTheme.Cta;
        public static Color Ink => CpqTheme.Ink;

        public static void PrepareForm(Form form, int width, int height)
        {
            // The shell's Form preset is applied first and then overridden, so the passed width
            // and height win.
            GalleryDialogShell.PrepareForm(form, GalleryDialogShell.DialogSize.Form);
            form.ClientSize = new Size(width, height);
        }

        public static Control CreateHeader(string title, string? subtitle = null) => GalleryDialogShell.CreateHeader(title, subtitle);
        public static (Control host, FlowLayoutPanel body) CreateFormBody() => GalleryDialogShell.CreateFormBody(scroll: true);
        /// <summary>Рамка с заголовком по высоте содержимого (и когда оно меняется, например текст подсказки).</summary>
        public static Control CreateBorderedSection(string title, Control content)
        {
            // The frame's extra height is measured once as pane height minus content height, then
            // added to each new content height. For example, a pane of 80 with content of 50 gives
            // 30, so content that grows to 70 makes the pane 100.
            var pane = WorkspaceChrome.CreateBoundedPane(title, content, content.PreferredSize.Height);
            var chrome = pane.Height - content.PreferredSize.Height;
            content.Layout += (_, _) => pane.Height = content.PreferredSize.Height + chrome;
            return pane;
        }
        public static Control CreateFieldGroup(string caption, Control control, int height = 32) => WorkspaceChrome.CreateFieldGroup(caption, control, height);

        public static Control CreatePathPickerRow(string caption, out TextBox box, string value, Control browse)
        {
            box = new TextBox { Text = value, Dock = DockStyle.Fill, Font = UiFont };
            // Browse is added after the text box, so it docks right first and the box fills the
            // width that remains.
            browse.Dock = DockStyle.Right;
            var row = new Panel { Height = 32, Width = 520 };
            row.Controls.Add(box);
            row.Controls.Add(browse);
            // The row starts at a fixed 520 by 32 before the field group lays it out.
            return WorkspaceChrome.CreateFieldGroup(caption, row, 32);
        }

        public static Control CreateFooter(Control ok, Control cancel) => WorkspaceChrome.CreateDialogFooter(ok, cancel);
        public static void Mount(Form form, Control header, Control body, Control footer) => GalleryDialogShell.Mount(form, header, body, footer);
    }
}

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Кнопки диалогов надстроек — кнопки WorkspaceChrome с обработчиком нажатия.</summary>
    public static class AddinChrome
    {
        public static Color Surface => CpqTheme.Surface;

        public static Button PrimaryButton(string text, int width, EventHandler? onClick = null) => WithClick(WorkspaceChrome.PrimaryButton(text, width), onClick);
        /// <summary>
        /// The outline button uses the chrome's secondary style.
        /// </summary>
        public static Button OutlineButton(string text, int width, EventHandler? onClick = null) => WithClick(WorkspaceChrome.SecondaryButton(text, width), onClick);

        private static Button WithClick(Button button, EventHandler? onClick)
        {
            // With no handler the button comes back unwired, so callers can attach one later.
            if (onClick != null)
                button.Click += onClick;
            return button;
        }
    }
}
