namespace Shared.Client.Ui;

public delegate void CaCertificateInfoUpdated();
