using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.ViewModels;
