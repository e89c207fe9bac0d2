/// <summary>Type de lancement d'un sort ; Channeled est l'ancien nom de Canalisation.</summary>
public enum CastType
{
    Instant = 0,
    Incantation,
    Canalisation,
    Channeled = Canalisation,
}
