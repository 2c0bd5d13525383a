namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>Constantes compartilhadas do compositor (dimensões/fps default do stream).</summary>
    public static class CompositorConstants
    {
        public const int CanvasWidth = 1920;
        public const int CanvasHeight = 1080;

        /// <summary>FPS atual do timing do compositor. Tem setter público para o
        /// usuário trocar nas configurações de gravação sem reiniciar o app.
        /// Limitado a 1..360 FPS.</summary>
        public static int Fps
        {
            get => _fps;
            // Clamped: 0 or negative becomes 1, and 500 becomes 360.
            set => _fps = value < 1 ? 1 : (value > 360 ? 360 : value);
        }
        private static int _fps = 30;

        /// <summary>Se true, o MP4 sai com timestamps variáveis (só os quadros
        /// realmente novos do jogo/desktop ocupam tempo); se false (padrão),
        /// CFR com Fps fixo.</summary>
        public static bool VariableFrameRate { get; set; }
    }
}
