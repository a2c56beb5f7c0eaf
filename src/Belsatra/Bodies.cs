namespace Belsatra;

// The JSON bodies that CoreClient serializes: each property name is the name the core reads.

public record EmailBody<T>(T email);

public record FolderBody<T>(T folder);

public record RegisterBody<T1, T2, T3, T4>(T1 challenge, T2 code, T3 name, T4 platform);

public record DeviceBody<T1, T2>(T1 name, T2 platform);

public record PinBody<T>(T pin);

public record ActivationBody<T1, T2>(T1 pin, T2 token);
