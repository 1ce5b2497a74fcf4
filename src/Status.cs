/*
 * Plain data: Status carries an id, a level, seconds and two float values, and Tone names three
 * urgency levels.
 */

// One status line, as fed to the overlay.
internal struct Status {
    public int Id;
    public int Level;
    public int Secs;
    public float Ability;
    public float Mod;
}

// How urgent a status is.
internal enum Tone { Expiring, Alert, Ready }
