/*
 * Shows message boxes owned by a new, never-shown form marked TopMost, so that the dialog appears
 * above other windows. Each overload disposes its owner form once the modal call returns.
 */
using System.Windows.Forms;

namespace SolmeRix {
  public static class TopMostMessageBox {
    public static DialogResult Show(string text) {
      using (Form topMostForm = new Form()) {
        topMostForm.TopMost = true;
        // Show blocks until the user closes the box, so the owner form is disposed only after the
        // dialog is gone.
        return MessageBox.Show(topMostForm, text);
      }
    }
    public static DialogResult Show(string text, string title) {
      using (Form topMostForm = new Form()) {
        topMostForm.TopMost = true;
        return MessageBox.Show(topMostForm, text, title);
      }
    }
    public static DialogResult Show(string text, string title, MessageBoxButtons buttons) {
      using (Form topMostForm = new Form()) {
        topMostForm.TopMost = true;
        return MessageBox.Show(topMostForm, text, title, buttons);
      }
    }
    public static DialogResult Show(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) {
      using (Form topMostForm = new Form()) {
        topMostForm.TopMost = true;
        return MessageBox.Show(topMostForm, text, title, buttons, icon);
      }
    }

  }
}
