/*
 * Builds ChatBubble controls inside throwaway forms, shows them, and walks each bubble's control
 * tree to check three things: message text becomes LinkLabel links with trailing punctuation
 * trimmed, plain text gets no links, and a file message gets buttons and a preview. Each check
 * either adds a "PASS: " line to results or throws with the check's name. The first failing check
 * therefore stops the rest. The document case passes null as the sixth constructor argument, while
 * the image case passes a function there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    /// <summary>
    /// Chat readability: links inside a message are clickable, and a file message in the middle of
    /// a conversation can actually be opened and downloaded.
    /// </summary>
    public static class ChatBubbleTests
    {
        /// <summary>
        /// Depth-first recursive walk that yields every descendant, each child before its own
        /// children; the starting control itself is never yielded.
        /// </summary>
        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k))
                    yield return d;
            }
        }

        public static void UI(List<string> results)
        {
            // Throwing on failure means results only ever holds passing checks, in the order they
            // ran.
            Action<bool, string> Assert = (ok, name) =>
            {
                if (!ok) throw new Exception(name);
                results.Add("PASS: " + name);
            };

            ChatMessage plain = new ChatMessage { Author = "Əli", Text = "Bax: https://example.com/a?b=1, və www.test.az.", At = "x" };
            using (Form host = new Form { Width = 420, Height = 320 })
            {
                // The callbacks after the viewer name are no-op actions and nulls, so only display
                // and link detection are exercised here.
                ChatBubble b = new ChatBubble(plain, null, "Leman", () => { }, () => { }, null, null);
                b.Width = 330;
                host.Controls.Add(b);
                // Show creates the window handles before the tree is searched.
                host.Show();

                // First throws if no LinkLabel exists, which also fails the test, but with a
                // generic message rather than the check name.
                LinkLabel lab = All(b).OfType<LinkLabel>().First();
                Assert(lab.Links.Count == 2 && (string)lab.Links[0].LinkData == "https://example.com/a?b=1" && (string)lab.Links[1].LinkData == "www.test.az",
                    "chat links are detected and trailing punctuation is removed");
            }

            // A message with nothing to click must not grow links.
            using (Form host = new Form { Width = 420, Height = 320 })
            {
                ChatMessage pm = new ChatMessage { Author = "Əli", Text = "Salam, necəsiniz?", At = "x" };
                ChatBubble b = new ChatBubble(pm, null, "Leman", () => { }, () => { }, null, null);
                host.Controls.Add(b);
                host.Show();
                // This relies on plain text still being rendered as a LinkLabel, just one with
                // zero links.
                Assert(All(b).OfType<LinkLabel>().First().Links.Count == 0, "plain chat text is not shown as a link");
            }

            // A file message names its file, and offers the means to use it.
            ChatMessage fm = new ChatMessage { Author = "Əli", Text = "Fayl paylaşdı", FileId = "x", At = "y" };
            using (Form host = new Form { Width = 420, Height = 320 })
            {
                SharedFile doc = new SharedFile { Id = "x", Name = "hesabat.docx", Size = 100, Owner = "Əli" };
                ChatBubble b = new ChatBubble(fm, doc, "Leman", () => { }, () => { }, null, (f, p) => Task.FromResult(0));
                host.Controls.Add(b);
                host.Show();

                // Buttons are matched by exact caption, so changing the "Endir" or "Aç" text
                // breaks these checks.
                Assert(All(b).OfType<Button>().Any(x => x.Text == "Endir") && !All(b).OfType<Button>().Any(x => x.Text == "Aç"),
                    "chat file message has download button and no open button for documents");
            }
            using (Form host = new Form { Width = 420, Height = 320 })
            {
                SharedFile img = new SharedFile { Id = "y", Name = "foto.png", Size = 100, Owner = "Əli" };
                // The message object is reused from the document case; the file is handed straight
                // to the constructor.
                ChatBubble b = new ChatBubble(fm, img, "Leman", () => { }, () => { }, _ => Task.FromResult<string>(null), (f, p) => Task.FromResult(0));
                host.Controls.Add(b);
                host.Show();

                // All three must hold together: a download button, an open button and at least one
                // PictureBox.
                Assert(All(b).OfType<Button>().Any(x => x.Text == "Endir") && All(b).OfType<Button>().Any(x => x.Text == "Aç") && All(b).OfType<PictureBox>().Any(),
                    "chat image message has preview, download and open");
            }
        }
    }
}
