/*
 * HasRoundedCorner only stores a flag for a platform renderer to read. IsExpandable changes the
 * Editor's AutoSize whenever its value changes.
 */
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Editor with rounded corners (drawn by the platform renderer) that can grow with its text.</summary>
    public class ExtendedEditorControl : Editor
    {
        public static readonly BindableProperty HasRoundedCornerProperty = BindableProperty.Create("HasRoundedCorner", typeof(bool), typeof(ExtendedEditorControl), false);
        /// <summary>
        /// true makes the editor resize as its text changes; false stops that. The callback runs
        /// only on a real change, so the default false never touches AutoSize.
        /// </summary>
        public static readonly BindableProperty IsExpandableProperty = BindableProperty.Create("IsExpandable", typeof(bool), typeof(ExtendedEditorControl), false,
            propertyChanged: (bindable, alt, neu) => ((Editor)bindable).AutoSize = (bool)neu ? EditorAutoSizeOption.TextChanges : EditorAutoSizeOption.Disabled);

        public bool HasRoundedCorner
        {
            get { return (bool)GetValue(HasRoundedCornerProperty); }
            set { SetValue(HasRoundedCornerProperty, value); }
        }

        public bool IsExpandable
        {
            get { return (bool)GetValue(IsExpandableProperty); }
            set { SetValue(IsExpandableProperty, value); }
        }
    }
}
