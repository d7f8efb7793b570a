/*
 * Stand-in for Windows' user32, so that the desktop host runs under Mono off Windows, where there
 * is no user32.dll and Mono loads libuser32.so from beside the exe instead. It holds only the
 * functions the host calls:
 *   PostMessage          -> Mono's Windows Forms, internal XplatUI.PostMessage(IntPtr, Msg, IntPtr, IntPtr)
 *   GetForegroundWindow  -> Mono's Windows Forms, internal XplatUI.GetActive()
 *   SendInput            -> injects nothing: one line per input on stderr, returns the count
 *   RegisterHotKey, UnregisterHotKey -> 0: no global hotkey here
 * The Windows Forms calls go through Mono's embedding API; its symbols resolve from the running
 * mono, so the library is not linked against libmono. Build:
 *   gcc -shared -fPIC `pkg-config --cflags mono-2` -o libuser32.so user32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

/* Attaches the calling thread to Mono and finds a static method of XplatUI, once per method. */
static MonoMethod *xplatui(MonoMethod **cache, const char *name, int parameters)
{
    mono_thread_attach(mono_get_root_domain());
    if (*cache == NULL) {
        MonoImage *image = mono_image_loaded("System.Windows.Forms");
        MonoClass *klass = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
        *cache = klass ? mono_class_get_method_from_name(klass, name, parameters) : NULL;
    }
    return *cache;
}

int PostMessage(void *window, uint32_t message, intptr_t word, intptr_t value)
{
    static MonoMethod *method;
    if (xplatui(&method, "PostMessage", 4) == NULL)
        return 0;
    int32_t msg = (int32_t)message; /* XplatUI's Msg is an int enum */
    void *arguments[] = { &window, &msg, &word, &value };
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(method, NULL, arguments, &exception);
    return exception == NULL && result != NULL && *(mono_bool *)mono_object_unbox(result);
}

void *GetForegroundWindow(void)
{
    static MonoMethod *method;
    if (xplatui(&method, "GetActive", 0) == NULL)
        return NULL;
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(method, NULL, NULL, &exception);
    return exception == NULL && result != NULL ? *(void **)mono_object_unbox(result) : NULL;
}

/* The INPUT layout of the Win32 API: a type, then a union of mouse and keyboard input. */
typedef struct { int32_t dx, dy; int32_t data; uint32_t flags, time; uintptr_t extra; } mouse_input;
typedef struct { uint16_t virtual_key, scan_code; uint32_t flags, time; uintptr_t extra; } keyboard_input;
typedef struct { uint32_t type; union { mouse_input mouse; keyboard_input keyboard; }; } input;

uint32_t SendInput(uint32_t count, const void *inputs, int32_t size)
{
    for (uint32_t i = 0; i < count; i++) {
        const input *item = (const input *)((const char *)inputs + (size_t)i * size);
        if (item->type == 0)
            fprintf(stderr, "user32 stand-in: SendInput mouse x=%d y=%d data=%d flags=0x%04x\n",
                    item->mouse.dx, item->mouse.dy, item->mouse.data, item->mouse.flags);
        else
            fprintf(stderr, "user32 stand-in: SendInput keyboard vk=%u flags=0x%04x\n",
                    item->keyboard.virtual_key, item->keyboard.flags);
    }
    fflush(stderr);
    return count;
}

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t key)
{
    (void)window; (void)id; (void)modifiers; (void)key;
    return 0;
}

int UnregisterHotKey(void *window, int id)
{
    (void)window; (void)id;
    return 0;
}
