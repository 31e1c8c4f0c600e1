using System.ComponentModel.DataAnnotations;
using System.Windows;
using CBT.Admin;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace CBT.Admin.ViewModels

{
    public class TestSettingsViewModel : ObservableObject
    {
       
    }
}
