/*
 * A modal settings dialog that edits one member's display name, bio, base64 photo and status text,
 * plus the notification sound preference for this computer. Profile and status changes go out
 * through the injected async transport as Request objects with Op "profile" or "personStatus".
 * Sound choices persist as soon as they change, through the notification service when one is given
 * or otherwise to a preferences file in the data directory, and are skipped in preview mode. The
 * photo is held as a base64 string in one field that upload, delete, RefreshPhoto and SaveProfile
 * all share. When the dialog is opened for someone other than the caller, the sound tab is removed
 * and an optional access-reset button is added.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    public class PeopleSettingsForm : Form
    {
        private readonly string member;
        private readonly NotificationService notices;
        private readonly Func<Request, Task<Reply>> send;
        private readonly bool preview;
        private string photo;
        private PictureBox picture;
        private TextBox name, statusText, bio;
        private Button save, post, clear;
        private System.Media.SoundPlayer soundPreview;

        public PeopleSettingsForm(Workspace state, string identity, NotificationService service, Func<Request, Task<Reply>> transport, bool isPreview, string target = null, Action resetAccess = null)
        {
            // member is the explicit target when one is given and otherwise the caller's own
            // identity, and every request this form sends uses it as Target.
            member = target ?? identity;
            notices = service;
            send = transport;
            preview = isPreview;
            Text = "Ayarlar"; ClientSize = new Size(560, 548); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = Theme.Font(10, FontStyle.Regular); BackColor = Color.White;
            // profile can be null. In that case the photo starts empty, the name field falls back
            // to the member id and the bio starts blank.
            Icon = Art.AppIcon; var profile = People.Find(state, member); photo = profile == null ? "" : profile.Photo;

            var tabs = new FlatTabs { Dock = DockStyle.Fill };
            Controls.Add(tabs);
            var profilePage = new TabPage("Profil") { BackColor = Color.White };
            var soundPage = new TabPage("Bildiriş səsi") { BackColor = Color.White };
            var statusPage = new TabPage("Status") { BackColor = Color.White };
            tabs.TabPages.AddRange(new[] { profilePage, soundPage, statusPage });

            picture = new PictureBox { Location = new Point(28, 26), Size = new Size(104, 104), BackColor = Theme.Bg, SizeMode = PictureBoxSizeMode.Zoom };
            // The drawn placeholder appears only while no image is loaded, which covers both an
            // empty photo and a photo that failed to decode.
            picture.Paint += (s, e) => { if (picture.Image == null) People.Paint(e.Graphics, new Rectangle(8,8,88,88), member); };
            profilePage.Controls.Add(picture); RefreshPhoto();
            Button upload = Theme.Btn("Şəkil seç", () => {
                using (var file = new OpenFileDialog { Filter = "Şəkillər|*.jpg;*.jpeg;*.png;*.bmp", Title = "Profil şəklini seçin" })
                    if (file.ShowDialog(this) == DialogResult.OK) try {
                        // The cropped result replaces the photo string only in this form. Nothing
                        // reaches the server until Yadda saxla is pressed.
                        using (var crop = new AvatarCropForm(file.FileName)) { if (crop.ShowDialog(this) == DialogResult.OK) { photo = crop.Result; RefreshPhoto(); } }
                    } catch (Exception issue) { Theme.Error(issue); }
            }, false);
            upload.SetBounds(154, 40, 124, 38); profilePage.Controls.Add(upload);
            // Clearing the photo to an empty string means the next save sends an empty Extra.
            Button delete = Theme.Btn("Şəkli sil", () => { photo = ""; RefreshPhoto(); }, false);
            delete.SetBounds(290, 40, 112, 38); profilePage.Controls.Add(delete);

            profilePage.Controls.Add(Theme.Label("AD VƏ SOYAD", 28, 166, 470, 26, 9f, FontStyle.Bold));
            var nameField = new InputField(28, 198, 474, 46, profile == null ? member : profile.DisplayName, false); name = nameField.Input; name.MaxLength = 80; name.AccessibleName = "Ad və soyad";
            profilePage.Controls.Add(nameField);
            profilePage.Controls.Add(Theme.Label("HAQQIMDA", 28, 250, 474, 24, 9f, FontStyle.Bold));
            var bioField = new InputField(28, 280, 474, 84, profile == null ? "" : profile.Bio, true); bio = bioField.Input; bio.MaxLength = 1000; bio.AccessibleName = "Bio";
            profilePage.Controls.Add(bioField);
            save = Theme.Btn("Yadda saxla", async () => await SaveProfile(), true); save.SetBounds(302, 392, 200, 44); profilePage.Controls.Add(save);

            var sound = NoticeSounds.Load(Program.DataDir);
            // The checkbox starts from the live service when there is one, and otherwise from the
            // preferences loaded from disk.
            var enabled = new CheckBox { Text = "Bildiriş səsini aktiv et", Checked = notices == null ? sound.SoundEnabled : notices.SoundEnabled, Location = new Point(28, 32), Size = new Size(470, 32) };
            soundPage.Controls.Add(enabled);
            soundPage.Controls.Add(Theme.Label("BİLDİRİŞ SƏSİ", 28, 102, 470, 26, 9f, FontStyle.Bold));
            var combo = new ModernCombo { Location = new Point(28, 144), Size = new Size(474, 40), AccessibleName = "Bildiriş səsi seçimi" };
            var choices = NoticeSounds.Choices();
            combo.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(choices)));
            var selected = notices == null ? sound.SoundFile : notices.SoundFile;
            // FindIndex returns -1 when the stored file is not among the choices, so the next line
            // falls back to the first entry.
            combo.SelectedIndex = choices.FindIndex(x => x.File == selected);
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
            soundPage.Controls.Add(combo);
            // Any earlier player is disposed before a new one is made, so the form holds at most
            // one preview player, which Dispose releases.
            var listen = Theme.Btn("Seçilmiş səsi dinlə", () => { try { var item = combo.SelectedItem as SoundChoice; if (item == null) return; if (soundPreview != null) soundPreview.Dispose(); soundPreview = new System.Media.SoundPlayer(NoticeSounds.Resolve(item.File)); soundPreview.Load(); soundPreview.Play(); } catch (Exception issue) { Theme.Error(issue); } }, false); listen.SetBounds(28, 216, 214, 42); soundPage.Controls.Add(listen);
            soundPage.Controls.Add(Theme.Label("Seçiminiz bu kompüterdə avtomatik saxlanır.\nDigər əməkdaşlar öz səslərini seçə bilərlər.", 28, 290, 474, 75, 10, FontStyle.Regular));
            // Runs on every change of the checkbox or selection. If nothing is selected,
            // NoticeSounds.Default is saved.
            Action persist = () => { if (this.preview) return; try { var item = combo.SelectedItem as SoundChoice; var file = item == null ? NoticeSounds.Default : item.File; if (notices != null) notices.ConfigureSound(enabled.Checked, file); else NoticeSounds.Save(Program.DataDir, new NoticePreferences { SoundEnabled = enabled.Checked, SoundFile = file }); } catch (Exception issue) { Theme.Error(issue); } };
            // The handlers are attached only after the initial values are set, so filling the
            // controls does not trigger a save.
            enabled.CheckedChanged += (s, e) => persist(); combo.SelectedIndexChanged += (s, e) => persist();

            statusPage.Controls.Add(Theme.Label("Komanda ilə nə paylaşmaq istəyirsiniz?", 28, 26, 474, 35, 12, FontStyle.Bold));
            statusPage.Controls.Add(Theme.Label("Status 24 saat görünür. Profil şəklinizin ətrafında\nrəngli dairə yaranır. Əməkdaşlar siyahısından oxumaq olar.", 28, 76, 474, 58, 10, FontStyle.Regular));
            // Existing status text is prefilled only when People.Active reports it as still
            // current; otherwise the box starts empty.
            var statusField = new InputField(28, 154, 474, 180, People.Active(profile) ? profile.StatusText : "", true); statusText = statusField.Input; statusText.MaxLength = 500; statusText.AccessibleName = "Status mətni";
            statusPage.Controls.Add(statusField);
            var count = Theme.Label(statusText.Text.Length + " / 500", 28, 344, 180, 24, 9f, FontStyle.Regular); statusPage.Controls.Add(count);
            // The counter is rebuilt on each edit, so 12 typed characters show "12 / 500".
            statusText.TextChanged += (s,e) => count.Text = statusText.Text.Length + " / 500";
            post = Theme.Btn("Status paylaş", async () => await SaveStatus(false), true); post.SetBounds(302, 392, 200, 44); statusPage.Controls.Add(post);
            clear = Theme.Btn("Statusu sil", async () => await SaveStatus(true), false); clear.SetBounds(28, 392, 140, 44); statusPage.Controls.Add(clear);

            var appearancePage = new TabPage("Görünüş") { BackColor = Color.White };
            appearancePage.Controls.Add(Theme.Label("GÖRÜNÜŞ", 28, 32, 474, 32, 12, FontStyle.Bold));
            var light = new RadioButton { Text = "İşıqlı", Checked = !UiAppearance.Dark, Location = new Point(28, 96), Size = new Size(200, 40) };
            var dark = new RadioButton { Text = "Qaranlıq", Checked = UiAppearance.Dark, Location = new Point(256, 96), Size = new Size(240, 40) };
            appearancePage.Controls.Add(light); appearancePage.Controls.Add(dark);
            light.CheckedChanged += (s, e) => { if (light.Checked) UiAppearance.Set(false, !this.preview); };
            dark.CheckedChanged += (s, e) => { if (dark.Checked) UiAppearance.Set(true, !this.preview); };
            appearancePage.Controls.Add(Theme.Label("Seçiminiz bu kompüterdə saxlanır.", 28, 160, 474, 50, 10, FontStyle.Regular));

            // Passing the caller's own identity as target counts as a self-edit and keeps every
            // tab.
            if (target != null && target != identity)
            {
                tabs.TabPages.Remove(soundPage); tabs.TabPages.Remove(appearancePage);
                Text = People.Name(member) + " • Profil idarəetməsi";
                if (resetAccess != null) { Button reset = Theme.Btn("Cihaz icazəsini yenilə", resetAccess, false); reset.SetBounds(28, 392, 250, 44); profilePage.Controls.Add(reset); }
            }
        }

        private void RefreshPhoto()
        {
            // The old bitmap is detached before it is disposed, so the box never paints a disposed
            // image. Invalidate lets the placeholder draw while nothing is set.
            var old = picture.Image; picture.Image = null; picture.Invalidate();
            // Image.FromStream needs its stream to stay open, so the image is copied into a new
            // Bitmap, which lets the stream and the decoded image both be disposed. Decode
            // failures are swallowed and leave the placeholder showing.
            if (!string.IsNullOrEmpty(photo)) try { using (var stream = new MemoryStream(Convert.FromBase64String(photo))) using (var image = Image.FromStream(stream)) picture.Image = new Bitmap(image); } catch { }
            if (old != null) old.Dispose();
        }

        private async Task SaveProfile()
        {
            // The button is disabled while the request is in flight to block double submission.
            // The reply is not inspected, and the confirmation text appears only when send
            // completes without throwing.
            save.Enabled = false; try { await send(new Request { Op = "profile", Target = member, Text = name.Text, Extra = photo, Bio = bio.Text }); save.Text = "Saxlandı ✓"; } catch (Exception issue) { Theme.Error(issue); } finally { save.Enabled = true; }
        }

        private async Task SaveStatus(bool remove)
        {
            // A blank status returns focus to the box without sending anything. Removal sends an
            // empty Text instead.
            if (!remove && string.IsNullOrWhiteSpace(statusText.Text)) { statusText.Focus(); return; }
            // Both status buttons are disabled together so a post and a removal cannot overlap.
            post.Enabled = clear.Enabled = false;
            // After a removal the post button goes back to its original caption; after a post it
            // shows a confirmation.
            try { await send(new Request { Op = "personStatus", Target = member, Text = remove ? "" : statusText.Text }); if (remove) statusText.Clear(); post.Text = remove ? "Status paylaş" : "Paylaşıldı ✓"; }
            catch (Exception issue) { Theme.Error(issue); }
            finally { post.Enabled = clear.Enabled = true; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Playback is stopped before the player is disposed.
                if (soundPreview != null) { soundPreview.Stop(); soundPreview.Dispose(); }
                // The current picture is a bitmap that RefreshPhoto created, so the form releases
                // it here.
                if (picture != null && picture.Image != null) picture.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
