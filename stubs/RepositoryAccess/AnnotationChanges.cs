// Stands in for the repository client library's annotation placement and text change
// (Obnevio.RepositoryAccess.Annotation.Bounds, ChangeText): where an annotation sits on its page,
// and a new text kept with the earlier one in the note's history. The common library lists and
// saves annotations through them.
using System;
using System.Drawing;

namespace Obnevio.RepositoryAccess
{
    public partial class Annotation
    {
        /// <summary>Where the annotation sits on its page image, in pixels.</summary>
        public Rectangle Bounds => A.Bounds;

        /// <summary>Gives the annotation a new text; the earlier text goes into its history.</summary>
        public void ChangeText(string text)
        {
            Session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                A.History.Add(Tuple.Create(DateTime.UtcNow, Session.UserName, A.Text));
                A.Text = text;
            }
        }
    }
}
