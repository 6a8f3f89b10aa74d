using System.Windows;

public class ClickInputArgs
{
    public Point? Coords = new Point(0, 0);
    public bool Double = false;
    public bool Absolute = false;
    public string Button = "left";
    public bool ButtonDown = true;
    public bool ButtonUp = true;
    public int WheelDist = 0;
    public string Pressed = "";
    public bool KeyDown = true;
    public bool KeyUp = true;
    public bool FastMove = false;

    /// <summary>
    /// Parameters share names with fields, so assignments need "this.". Parameters x and y give
    /// Coords when coords is omitted.
    /// </summary>
    public ClickInputArgs(int x = 0, int y = 0, string Button = "left", Point? coords = default, bool Double = false, bool ButtonDown = true, bool ButtonUp = true, int WheelDist = 0, string Pressed = "", bool KeyDown = true, bool KeyUp = true, bool FastMove = false, bool Absolute = false)
    {
        this.Button = Button;
        this.Double = Double;
        this.ButtonDown = ButtonDown;
        this.ButtonUp = ButtonUp;
        this.WheelDist = WheelDist;
        this.Pressed = Pressed;
        this.KeyDown = KeyDown;
        this.KeyUp = KeyUp;
        this.FastMove = FastMove;
        this.Coords = coords ?? new Point(x, y);
        this.Absolute = Absolute;
    }
}
