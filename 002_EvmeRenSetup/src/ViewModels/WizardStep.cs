/*
 * Names the wizard's five pages, Welcome through Finish, in order.
 */
using EvmeRenSetup.Services;

namespace EvmeRenSetup.ViewModels;

public enum WizardStep { Welcome, License, Options, Progress, Finish }
