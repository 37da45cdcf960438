namespace PridaNo
{
    public enum Kind { Registry, Folder, Task, Extension }
}
