// Programme de remplacement : le vrai RattrapageFacile.exe est du code extérieur. Celui-ci
// ouvre seulement une fenêtre « Rattrapage Facile » qui montre le dossier d'où il est lancé.
using System;
using System.Windows.Forms;

internal static class Programme
{
    [STAThread]
    private static void Main()
    {
        Form fenetre = new Form { Text = "Rattrapage Facile" };
        fenetre.Controls.Add(new Label { Text = Environment.CurrentDirectory, Dock = DockStyle.Fill });
        Application.Run(fenetre);
    }
}
