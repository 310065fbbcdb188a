namespace Konigsturm.Launcher;

// What the launcher's download phase passes back to MainWindow.
public readonly record struct UpdateProgress(string Status, double Fraction);
