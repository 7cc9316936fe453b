using System.Runtime.InteropServices;

namespace EduShareEmisor;

/// <summary>
/// Pasa a esta PC los dedos de la pizarra con la inyección de toques de Windows. Las posiciones
/// llegan de 0 a 65535 a lo ancho y a lo alto de la pantalla que se transmite.
/// </summary>
internal static class Touch
{
    private const int MaxFingers = 10;
    private const uint FeedbackDefault = 1; // TOUCH_FEEDBACK_DEFAULT
    private const int TypeTouch = 2; // PT_TOUCH
    private const uint InRange = 0x2, InContact = 0x4; // POINTER_FLAG_INRANGE, POINTER_FLAG_INCONTACT
    private const uint Down = 0x10000, Update = 0x20000, Up = 0x40000; // POINTER_FLAG_DOWN, UPDATE, UP

    private static readonly object Gate = new();
    private static readonly Dictionary<int, PointerTouchInfo> Pressed = new();
    private static bool ready;
    private static Rectangle bounds;

    public static int Sent, Failed;

    /// <summary>Prepara la inyección sobre esa pantalla; false si esta PC no la permite.</summary>
    public static bool Start(Screen screen)
    {
        lock (Gate)
        {
            bounds = screen.Bounds;
            try
            {
                // Se prepara una sola vez por proceso: Windows no deja volver a hacerlo.
                ready = ready || InitializeTouchInjection(MaxFingers, FeedbackDefault);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                ready = false;
            }
            return ready;
        }
    }

    /// <summary>Un dedo: action 0 se apoya, 1 se mueve, 2 se levanta.</summary>
    public static void Finger(int id, int action, int x, int y)
    {
        lock (Gate)
        {
            if (!ready || action > 2)
            {
                return;
            }
            var contact = new PointerTouchInfo();
            contact.Pointer.Type = TypeTouch;
            contact.Pointer.Id = (uint)id;
            contact.Pointer.X = bounds.Left + (int)((long)x * (bounds.Width - 1) / 65535);
            contact.Pointer.Y = bounds.Top + (int)((long)y * (bounds.Height - 1) / 65535);
            contact.Pointer.Flags = action switch
            {
                0 => Down | InRange | InContact,
                1 => Update | InRange | InContact,
                _ => Up,
            };
            if (action == 2)
            {
                Pressed.Remove(id);
            }
            else
            {
                Pressed[id] = contact;
            }
            Inject(contact);
        }
    }

    /// <summary>Levanta los dedos que quedaron apoyados.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            foreach (var contact in Pressed.Values.ToList())
            {
                var up = contact;
                up.Pointer.Flags = Up;
                Inject(up);
            }
            Pressed.Clear();
        }
    }

    private static void Inject(PointerTouchInfo contact)
    {
        if (InjectTouchInput(1, [contact]))
        {
            Sent++;
        }
        else
        {
            Failed++;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool InitializeTouchInjection(uint maxCount, uint mode);

    [DllImport("user32.dll")]
    private static extern bool InjectTouchInput(uint count, [In] PointerTouchInfo[] contacts);

    // POINTER_INFO y POINTER_TOUCH_INFO, con los campos en el orden de Windows.
    [StructLayout(LayoutKind.Sequential)]
    private struct PointerInfo
    {
        public int Type;
        public uint Id, Frame, Flags;
        public IntPtr Device, Window;
        public int X, Y;
        public int HimetricX, HimetricY, RawX, RawY, RawHimetricX, RawHimetricY;
        public uint Time, History;
        public int Data;
        public uint Keys;
        public ulong Count;
        public int Change;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointerTouchInfo
    {
        public PointerInfo Pointer;
        public uint TouchFlags, Mask;
        public Rectangle Contact, ContactRaw;
        public uint Orientation, Pressure;
    }
}
