/*
 * Builds count star labels and fills the first value of them. Each tap fills the stars up to the
 * tapped one and writes its number into the Entry, so the rating is read from that Entry's text.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Row of stars; a tap on star n fills n stars and writes n into the posted Entry.</summary>
    public class RatingBar : StackLayout
    {
        readonly List<Label> sterne = new List<Label>();

        public RatingBar(int count, Entry entry, int value)
        {
            Orientation = StackOrientation.Horizontal;
            for (int i = 1; i <= count; i++)
            {
                // Copying i into n gives each handler its own number. Capturing the loop variable
                // would make every tap use count + 1.
                int n = i;
                var stern = new Label { FontSize = 30, TextColor = AppColors.Text };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (sender, e) => { Setzen(n); entry.Text = n.ToString(); };
                stern.GestureRecognizers.Add(tap);
                sterne.Add(stern);
                Children.Add(stern);
            }
            Setzen(value);
        }

        void Setzen(int value)
        {
            // Stars before index value are filled. A value of 0 or less fills none, and a value
            // above count fills all; for example, count 5 and value 3 give ★★★☆☆.
            for (int i = 0; i < sterne.Count; i++)
                sterne[i].Text = i < value ? "★" : "☆";
        }
    }
}
