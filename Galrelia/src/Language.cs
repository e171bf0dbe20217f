namespace Galrelia
{
    /// <summary>
    /// Classe di descrizione della lingua
    /// </summary>
    public class Language
    {
        /// <summary>
        /// Id della lingua
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Descrizione della lingua
        /// </summary>
        public string Descrizione { get; set; }

        /// <summary>
        /// Nome del file di immagine
        /// </summary>
        public string Image { get; set; }

        /// <summary>
        /// Nome del file di risorsa
        /// </summary>
        public string FileResource { get; set; }
    }
}
